/*
 * Defines the integer enums that label fertility-chart observations, such as medications, cervical
 * signs, menstruation and diagnostic tests, plus a temperature unit. Each enum in the Models
 * namespace follows one pattern: Error is -1 and is the DefaultValue, Unspecified is 0, real
 * choices start at 1, and EnumMinValue plus the uppercase or alternate spellings are aliases that
 * reuse another member's value. TempType sits in a separate namespace and has neither Error nor
 * Unspecified.
 */
using System.ComponentModel;

namespace DradaVia.OvaGraphApi.Models {
    /// <summary>
    /// DefaultValue only marks Error for serializers and designers; a default(TrinaryType) field
    /// still holds Unspecified, since the runtime zero-fills enums.
    /// </summary>
    [DefaultValue(TrinaryType.Error)]
    public enum TrinaryType {
        Error = -1,
        Unspecified = 0,
        /// <summary>
        /// False is 2, not 0, so a plain bool cast never maps onto this type.
        /// </summary>
        True = 1,
        False = 2,
        /// <summary>
        /// Aliases share a value with another member, so ToString or Enum.GetName on -1 may return
        /// either name; compare values, not names.
        /// </summary>
        EnumMinValue = Error,
        None = Unspecified,
        NONE = Unspecified,
        Yes = True,
        TRUE = True,
        No = False,
        FALSE = False
    }

    [DefaultValue(Medications.Error)]
    public enum Medications {
        Error = -1,
        Unspecified = 0,
        /// <summary>
        /// These numbers go over the wire, so renumbering existing members changes the meaning of
        /// stored records.
        /// </summary>
        Clomid = 1,
        FemeraLetrozole = 2,
        Metformin = 3,
        BirthControl = 4,
        IvfStimulation = 5,
        HCG = 6,
        FSH = 7,
        Progesterone = 8,
        Estrogen = 9,
        /// <summary>
        /// Supplements 11 to 17 come after Other, so Other is not the highest member, and a bound
        /// like value &lt;= Other leaves them out.
        /// </summary>
        Other = 10,
        FertilAid = 11,
        Ovaboost = 12,
        FertileCM = 13,
        FertiliTea = 14,
        FertileDetox = 15,
        Prenatal = 16,
        OtherSupplements = 17,
        EnumMinValue = Error,
        None = Unspecified
    }

    [DefaultValue(VaginalSensation.Error)]
    public enum VaginalSensation {
        Error = -1,
        Unspecified = 0,
        Dry = 1,
        Sticky = 2,
        Wet = 3,
        Slippery = 4,
        EnumMinValue = Error,
        None = Unspecified,
        UNKNOWN = Unspecified
    }

    [DefaultValue(Menstruation.Error)]
    public enum Menstruation {
        Error = -1,
        Unspecified = 0,
        Spotting = 1,
        Light = 2,
        Medium = 3,
        Heavy = 4,
        EnumMinValue = Error,
        None = Unspecified,
        NONE = Unspecified
    }

    [DefaultValue(FertilityCode.Error)]
    public enum FertilityCode {
        Error = -1,
        Unspecified = 0,
        White = 1,
        LightBlue = 2,
        MediumBlue = 3,
        DarkBlue = 4,
        Yellow = 5,
        Pink = 6,
        Purple = 7,
        /// <summary>
        /// DarkBlueToo is a distinct value, 8, not an alias of DarkBlue, which is 4, so a test
        /// against DarkBlue alone does not match it.
        /// </summary>
        DarkBlueToo = 8,
        /// <summary>
        /// NoFertilityReading, 9, is a recorded choice and differs from the Unspecified, None and
        /// NONE aliases, which are 0.
        /// </summary>
        NoFertilityReading = 9,
        EnumMinValue = Error,
        NoSelection = Unspecified,
        UNKNOWN = Unspecified,
        None = Unspecified,
        NONE = Unspecified
    }

    [DefaultValue(CervicalFluidType.Error)]
    public enum CervicalFluidType {
        Error = -1,
        Unspecified = 0,
        Dry = 1,
        Sticky = 2,
        Creamy = 3,
        EggWhite = 4,
        EnumMinValue = Error,
        None = Unspecified,
        UNKNOWN = Unspecified,
        /// <summary>
        /// Watery is an alias of EggWhite, both 4, so once stored the two readings cannot be told
        /// apart.
        /// </summary>
        Watery = EggWhite
    }

    [DefaultValue(FerningTest.Error)]
    public enum FerningTest {
        Error = -1,
        Unspecified = 0,
        /// <summary>
        /// No, 1, records a negative result, unlike None, which is 0 and means nothing was entered.
        /// </summary>
        No = 1,
        Partial = 2,
        Full = 3,
        EnumMinValue = Error,
        None = Unspecified,
        NONE = Unspecified
    }

    [DefaultValue(CervicalSoftness.Error)]
    public enum CervicalSoftness {
        Error = -1,
        Unspecified = 0,
        Soft = 1,
        Medium = 2,
        Firm = 3,
        EnumMinValue = Error,
        None = Unspecified,
        UNKNOWN = Unspecified
    }

    [DefaultValue(CervicalOpening.Error)]
    public enum CervicalOpening {
        Error = -1,
        Unspecified = 0,
        Closed = 1,
        Partial = 2,
        Open = 3,
        EnumMinValue = Error,
        None = Unspecified,
        UNKNOWN = Unspecified
    }

    [DefaultValue(CervicalPosition.Error)]
    public enum CervicalPosition {
        Error = -1,
        Unspecified = 0,
        Low = 1,
        Mid = 2,
        High = 3,
        EnumMinValue = Error,
        None = Unspecified,
        UNKNOWN = Unspecified
    }

    [DefaultValue(DiagnosticTests.Error)]
    public enum DiagnosticTests {
        Error = -1,
        Unspecified = 0,
        HSG = 1,
        Ultrasound = 2,
        BloodWork = 3,
        IUI = 4,
        EggRetrieval = 5,
        EmbryoTransfer = 6,
        Laparoscopy = 7,
        PapTest = 8,
        PostCoitalTest = 9,
        EndometrialBiopsy = 10,
        Other = 11,
        EnumMinValue = Error,
        None = Unspecified,
    }
}

namespace DradaVia.OvaGraphApi.Enums {
    public enum TempType {
        /// <summary>
        /// With no initializers, C is 0 and F is 1, so a default(TempType) value is Celsius.
        /// </summary>
        C,
        F,
        Celsius = C,
        Fahrenheit = F
    }
}
