using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterVisitaPremiata
{
    /// <summary>
    /// A rewarded-visit campaign and, in VisitaPremiataDettagli, the card's progress in it (the
    /// first element is the current one).
    /// </summary>
    public class VisitaPremiata
    {
        public ICollection<VisitaPremiataDettaglio> VisitaPremiataDettagli { get; set; } = new List<VisitaPremiataDettaglio>();
        public short PuntiVisita { get; set; }
        public short PuntiConAcquisto { get; set; }
        public int PuntiTotali { get; set; }
        public int TotaleAcquistiObbligatori { get; set; }
        public decimal SogliaMinima { get; set; }
        public decimal SogliaMultipla { get; set; }
        public IntervalloVisitaPremiataEnum Intervallo { get; set; }
        public ICollection<VisitaPremiataArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<VisitaPremiataArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
    }

    public class VisitaPremiataArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }

    public class VisitaPremiataDettaglio
    {
        public bool Completa { get; set; }
        public ICollection<VisitaPremiataDettaglioRiga> VisitaPremiataDettaglioRighe { get; set; } = new List<VisitaPremiataDettaglioRiga>();
    }

    /// <summary>
    /// One registered visit: its points, whether it had a purchase, when and where.
    /// </summary>
    public class VisitaPremiataDettaglioRiga
    {
        public int Punti { get; set; }
        public bool ConAcquisto { get; set; }
        public DateTime DataVisita { get; set; }
        public string ExtCodiceNegozio { get; set; }
        public bool Stornato { get; set; }
        public int IDStornato { get; set; }
        public int CausaleID { get; set; }
    }
}
