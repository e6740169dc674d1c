using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterBuoni
{
    /// <summary>
    /// A voucher, issued on a sale (NumeroBuoniDaEmettere, with fixed or chained validity) and
    /// redeemed on a later one. MinimoSpesa is set by the validators to the issue or the use
    /// minimum, depending on the call.
    /// </summary>
    public class Buono : ClusterEntityBase, IMinimoSpesa
    {
        public Buono()
        {
            Cluster = ClusterPromozioneEnum.Buono;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public decimal MinimoSpesaEmissione { get; set; }
        public decimal MinimoSpesaUtilizzo { get; set; }
        public string ArticoliCondizioneEmissione { get; set; }
        public string ArticoliTarget { get; set; }
        public ICollection<BuonoArticoliEsclusi> ArticoliEsclusiUtilizzo { get; set; } = new List<BuonoArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public decimal ScontoPercentuale { get; set; }
        public decimal Valore { get; set; }
        public bool DateFisse { get; set; }
        public ICollection<BuonoDataFissa> BuonoDateFisse { get; set; } = new List<BuonoDataFissa>();
        public TipoValiditaEnum TipoInizioValidita { get; set; }
        public int GiorniInizioValidita { get; set; }
        public TipoValiditaEnum TipoIntervalloValidita { get; set; }
        public int GiorniIntervalloValidita { get; set; }
        public int NumeroBuoniDaEmettere { get; set; }
    }

    public class BuonoDataFissa
    {
        public DateTime DataInizioValidita { get; set; }
        public DateTime DataFineValidita { get; set; }
    }

    public class BuonoArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }
}
