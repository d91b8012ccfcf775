using System;
using System.Collections.Generic;

namespace DradaVia.OvaGraphApi.Models {
    /// <summary>
    /// One cycle as the server keeps it. Equals is not overridden: callers find cycles by
    /// reference.
    /// </summary>
    public class CycleModel {
        public int Id { get; set; }
        public DateTime DateBegin { get; set; }
        public DateTime DateEnd { get; set; }
        public int MedsStart { get; set; }
        public int UserCycleLength { get; set; }
        public int CycleNumber { get; set; }
        public int RevisedOvulation { get; set; }
        public bool ExcludeFromAverage { get; set; }
        public bool IsCurrent { get; set; }
        public List<int> ReadingIdList { get; set; } = new List<int>();
        public string Notes { get; set; }
    }
}
