/*
 * Holds a personal-price cluster: per-article selling prices in UPRighe, keyed by article code,
 * with an optional line ordering and bounds on target quantity. It does not implement
 * IMinimoSpesa, so it has no spend or piece minimum, and its constructor stamps the
 * UltraPersonalizzata kind.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterUltraPersonalizzata
{
    /// <summary>
    /// Personal selling prices, one per article (UPRighe).
    /// </summary>
    public class UltraPersonalizzata : ClusterEntityBase
    {
        public UltraPersonalizzata()
        {
            Cluster = ClusterPromozioneEnum.UltraPersonalizzata;
        }

        public RegolaOrdinamentoArticoliEnum? RegolaOrdinamento { get; set; }
        public string ArticoliTarget { get; set; }
        public decimal QtaMinimoTarget { get; set; }
        public decimal QtaMassimoTarget { get; set; }
        public ICollection<UltraPersonalizzataRiga> UPRighe { get; set; } = new List<UltraPersonalizzataRiga>();
    }

    public class UltraPersonalizzataRiga
    {
        public string ExtCodiceArticolo { get; set; }
        public decimal PrezzoVendita { get; set; }
    }
}
