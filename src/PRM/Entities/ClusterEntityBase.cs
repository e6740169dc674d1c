using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities
{
    /// <summary>
    /// Base of every promotion cluster. Instances keep reference equality: they are dictionary
    /// keys for the excluded lines. CampiUtente holds what the validators cache on the cluster
    /// (PRIORITA as a short, compiled article filters).
    /// </summary>
    public class ClusterEntityBase
    {
        public int Id { get; set; }
        /// <summary>
        /// Id of the promotion that owns the cluster.
        /// </summary>
        public int PromozioneID { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public string CodicePromozione { get; set; }
        public Dictionary<string, object> CampiUtente { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A cluster with a minimum spend and a minimum piece count on the sale.
    /// </summary>
    public interface IMinimoSpesa
    {
        decimal MinimoSpesa { get; }
        decimal QtaMinimoPezzi { get; }
    }
}
