/*
 * Describes the gift cluster: the articles that trigger it (ArticoliCondizione with
 * QtaMinimoCondizione), the articles given (ArticoliTarget, QtaOmaggio pieces) and how often it
 * repeats. The constructor sets Cluster to Omaggio, and IMinimoSpesa adds the spend and piece
 * thresholds.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi
{
    /// <summary>
    /// A gift: QtaOmaggio pieces of the target articles, once, or once every Multipli condition
    /// lines up to LimiteMaxApplicabilita times.
    /// </summary>
    public class Omaggio : ClusterEntityBase, IMinimoSpesa
    {
        public Omaggio()
        {
            Cluster = ClusterPromozioneEnum.Omaggio;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public string ArticoliTarget { get; set; }
        public string ArticoliCondizione { get; set; }
        public decimal QtaMinimoCondizione { get; set; }
        public ICollection<OmaggioArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<OmaggioArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public int Multipli { get; set; }
        public int LimiteMaxApplicabilita { get; set; }
        public decimal QtaOmaggio { get; set; }
        /// <summary>
        /// An article code and an amount paired as plain data on the cluster.
        /// </summary>
        public string ExtCodiceArticoloContributo { get; set; }
        public decimal Contributo { get; set; }
        public bool NoAltriOmaggi { get; set; }
    }

    public class OmaggioArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }
}
