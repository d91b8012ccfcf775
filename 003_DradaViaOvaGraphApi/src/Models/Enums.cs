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
        False = 2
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
        Other = 10,
        FertilAid = 11,
        Ovaboost = 12,
        FertileCM = 13,
        FertiliTea = 14,
        FertileDetox = 15,
        Prenatal = 16,
        OtherSupplements = 17
    }

    [DefaultValue(VaginalSensation.Error)]
    public enum VaginalSensation {
        Error = -1,
        Unspecified = 0,
        Dry = 1,
        Sticky = 2,
        Wet = 3,
        Slippery = 4
    }

    [DefaultValue(Menstruation.Error)]
    public enum Menstruation {
        Error = -1,
        Unspecified = 0,
        Spotting = 1,
        Light = 2,
        Medium = 3,
        Heavy = 4
    }
}
