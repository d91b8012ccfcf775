/*
 * Holds one day's charting values and the supporting types they are built from. The timed readings
 * start at sentinel values, Int32.MinValue and NaN, which Merge counts as unset. CycleDay is
 * worked out from Date and CycleDate whenever a cycle date is present. DeepCopy copies a reading
 * through Json.NET. SubmitPendingReading parks a local edit on the reading. Merge combines two
 * readings field by field through Pick, with one "unset" test for each field, and lets a set value
 * win over an unset one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DradaVia.OvaGraphApi.Models {
    /// <summary>
    /// One day of charting data. A local edit that has not reached the server yet is held in
    /// PendingReading, stamped with PendingTime. Equals is not overridden: the readings cache
    /// finds its entries by reference.
    /// </summary>
    public class ReadingModel {

        /// <summary>
        /// Gives Menstruation.Unspecified a second name; both names are the same value, which Merge
        /// treats as unset.
        /// </summary>
        public static class MenstruationModeEnum {
            public const Menstruation None = Menstruation.Unspecified;
        }

        /// <summary>
        /// CycleDay returns this -1 when there is no CycleDate and nothing has been set.
        /// </summary>
        private int m_cycleDay = -1;

        public int Id { get; set; }
        public int CycleId { get; set; }
        public DateTime Date { get; set; }
        public DateTime? CycleDate { get; set; }

        /// <summary>
        /// Day 1 is the cycle's first day. With a cycle date it follows from Date and CycleDate;
        /// without one it is the value last set.
        /// </summary>
        public int CycleDay {
            get {
                if (CycleDate.HasValue) {
                    // Times of day are dropped before subtracting. For example, Date 5 March and
                    // CycleDate 1 March give 4 days + 1 = day 5. A Date before CycleDate gives 0
                    // or less.
                    return (Date.Date - CycleDate.Value.Date).Days + 1;
                }
                return m_cycleDay;
            }
            // The stored value is ignored while CycleDate has a value, but it returns once
            // CycleDate is cleared.
            set { m_cycleDay = value; }
        }

        public int? UserCycleLength { get; set; }
        public int? MedsStart { get; set; }
        public TimedIntValue OralReading { get; set; }
        public TimedIntValue VaginalReading { get; set; }
        public TimedDoubleValue BasalReading { get; set; }
        public FertilityCode Color { get; set; }
        public TrinaryType BasalExclude { get; set; }
        public CervicalFluidType CervicalFluid { get; set; }
        public VaginalSensation VaginalSensation { get; set; }
        public CervicalPosition CervicalPosition { get; set; }
        public CervicalOpening CervicalOpening { get; set; }
        public CervicalSoftness CervicalSoftness { get; set; }
        public TrinaryType OpkTest { get; set; }
        public TrinaryType PregnancyTest { get; set; }
        public TrinaryType Intercourse { get; set; }
        public TrinaryType FrequentUrination { get; set; }
        public TrinaryType BreastTenderness { get; set; }
        public TrinaryType MorningSickness { get; set; }
        public TrinaryType OvulatoryPain { get; set; }
        public Menstruation Menstruation { get; set; }
        public FerningTest FerningTest { get; set; }
        public MedicationsModel Medications { get; set; } = new MedicationsModel();
        public DiagnosticTestsModel DiagnosticTests { get; set; } = new DiagnosticTestsModel();
        public string Notes { get; set; }
        public CustomReadingData CustomData { get; set; } = new CustomReadingData();

        public ReadingModel PendingReading { get; set; }
        public DateTime? PendingTime { get; set; }

        public static ReadingModel DeepCopy(ReadingModel reading) {
            if (reading == null) {
                return null;
            }
            // Json.NET writes the reading out and reads it back, so nested objects such as timed
            // values, lists, custom data and any PendingReading come back as new objects. Only
            // what Json.NET serialises is carried over.
            return JsonConvert.DeserializeObject<ReadingModel>(JsonConvert.SerializeObject(reading));
        }

        /// <summary>
        /// Attaches an edit of this day. The first edit stamps PendingTime; later ones keep it.
        /// </summary>
        public void SubmitPendingReading(ReadingModel pending) {
            // Clears the edit's own pending fields so that pending data stays one level deep and
            // never chains.
            if (pending != null) {
                pending.PendingReading = null;
                pending.PendingTime = null;
            }
            PendingReading = pending;
            // PendingTime marks the first edit that has not been sent. Passing null drops the edit
            // but keeps the stamp.
            if (PendingTime == null) {
                PendingTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Copies other's data into this reading. With keepExisting, only what this reading
        /// leaves unset is taken, so local edits win.
        /// </summary>
        public void Merge(ReadingModel other, bool keepExisting) {
            if (other == null) {
                return;
            }
            // The default Int32.MinValue and any value of zero or less count as unset, so they
            // never replace a real reading.
            OralReading = Pick(OralReading, other.OralReading, v => v == null || v.Value <= 0, keepExisting);
            VaginalReading = Pick(VaginalReading, other.VaginalReading, v => v == null || v.Value <= 0, keepExisting);
            // Written as !(v > 0) so that the default NaN also counts as unset, because NaN > 0 is
            // false.
            BasalReading = Pick(BasalReading, other.BasalReading, v => v == null || !(v.Value > 0), keepExisting);
            // For the enum fields, Unspecified and anything below it count as unset.
            Color = Pick(Color, other.Color, v => v <= FertilityCode.Unspecified, keepExisting);
            BasalExclude = PickTrinary(BasalExclude, other.BasalExclude, keepExisting);
            CervicalFluid = Pick(CervicalFluid, other.CervicalFluid, v => v <= CervicalFluidType.Unspecified, keepExisting);
            VaginalSensation = Pick(VaginalSensation, other.VaginalSensation, v => v <= VaginalSensation.Unspecified, keepExisting);
            CervicalPosition = Pick(CervicalPosition, other.CervicalPosition, v => v <= CervicalPosition.Unspecified, keepExisting);
            CervicalOpening = Pick(CervicalOpening, other.CervicalOpening, v => v <= CervicalOpening.Unspecified, keepExisting);
            CervicalSoftness = Pick(CervicalSoftness, other.CervicalSoftness, v => v <= CervicalSoftness.Unspecified, keepExisting);
            OpkTest = PickTrinary(OpkTest, other.OpkTest, keepExisting);
            PregnancyTest = PickTrinary(PregnancyTest, other.PregnancyTest, keepExisting);
            Intercourse = PickTrinary(Intercourse, other.Intercourse, keepExisting);
            FrequentUrination = PickTrinary(FrequentUrination, other.FrequentUrination, keepExisting);
            BreastTenderness = PickTrinary(BreastTenderness, other.BreastTenderness, keepExisting);
            MorningSickness = PickTrinary(MorningSickness, other.MorningSickness, keepExisting);
            OvulatoryPain = PickTrinary(OvulatoryPain, other.OvulatoryPain, keepExisting);
            Menstruation = Pick(Menstruation, other.Menstruation, v => v <= Menstruation.Unspecified, keepExisting);
            FerningTest = Pick(FerningTest, other.FerningTest, v => v <= FerningTest.Unspecified, keepExisting);
            // A null or empty list counts as unset, so an empty list never clears the other side's
            // entries.
            Medications = Pick(Medications, other.Medications, v => v == null || v.Count == 0, keepExisting);
            DiagnosticTests = Pick(DiagnosticTests, other.DiagnosticTests, v => v == null || v.Count == 0, keepExisting);
            Notes = Pick(Notes, other.Notes, string.IsNullOrEmpty, keepExisting);
            CustomData = Pick(CustomData, other.CustomData, v => v == null || v.CustomChartFields.Count == 0, keepExisting);
        }

        private static TrinaryType PickTrinary(TrinaryType mine, TrinaryType theirs, bool keepExisting) {
            return Pick(mine, theirs, v => v <= TrinaryType.Unspecified, keepExisting);
        }

        private static T Pick<T>(T mine, T theirs, Func<T, bool> isUnset, bool keepExisting) {
            // An unset incoming value never overwrites, even when keepExisting is false. Example:
            // mine is 97 and theirs is 98. With keepExisting, mine stays 97; without it, the
            // result is 98. If mine is unset, the result is 98 either way.
            if (isUnset(theirs) || (keepExisting && !isUnset(mine))) {
                return mine;
            }
            return theirs;
        }
    }

    public class TimedIntValue {
        /// <summary>
        /// Int32.MinValue and DateTime.MinValue mark a reading that was never taken.
        /// </summary>
        public int Value { get; set; } = Int32.MinValue;
        public DateTime Time { get; set; } = DateTime.MinValue;
        public string Source { get; set; }
    }

    public class TimedDoubleValue {
        /// <summary>
        /// NaN marks no basal reading. TemperatureUtility passes NaN through unchanged.
        /// </summary>
        public double Value { get; set; } = Double.NaN;
        public DateTime Time { get; set; } = DateTime.MinValue;
        public string Source { get; set; }
    }

    /// <summary>
    /// Named list types for a reading's medications; the second constructor copies the given items
    /// into the new list.
    /// </summary>
    public class MedicationsModel : List<Medications> {
        public MedicationsModel() {
        }

        public MedicationsModel(IEnumerable<Medications> medications) : base(medications) {
        }
    }

    /// <summary>
    /// Named list type for a reading's diagnostic tests; the second constructor copies the given
    /// items into the new list.
    /// </summary>
    public class DiagnosticTestsModel : List<DiagnosticTests> {
        public DiagnosticTestsModel() {
        }

        public DiagnosticTestsModel(IEnumerable<DiagnosticTests> tests) : base(tests) {
        }
    }

    /// <summary>
    /// The reading's "cu" payload: the state of each of the user's custom chart fields.
    /// </summary>
    public class CustomReadingData {
        public List<CustomReadingFieldModel> CustomChartFields { get; set; } = new List<CustomReadingFieldModel>();

        public CustomReadingFieldModel FindCustomFieldByID(string id) {
            // Returns the first field whose ID matches exactly, or null if none does.
            return CustomChartFields.Find(f => f.ID == id);
        }

        /// <summary>
        /// Updates the status in place when the ID exists and adds a new field otherwise, so this
        /// method never creates a second entry with the same ID.
        /// </summary>
        public void SetCustomReadingField(string id, string status) {
            var field = FindCustomFieldByID(id);
            if (field == null) {
                field = new CustomReadingFieldModel() { ID = id };
                CustomChartFields.Add(field);
            }
            field.Status = status;
        }

        public void RemoveCustomReadingField(string id) {
            // Removes every field with this ID. Nothing happens if there is none.
            CustomChartFields.RemoveAll(f => f.ID == id);
        }
    }

    public class CustomReadingFieldModel {
        public string ID { get; set; }
        public string Status { get; set; }
    }
}
