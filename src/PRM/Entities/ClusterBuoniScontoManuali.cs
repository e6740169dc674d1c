using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterBuoniScontoManuali
{
    /// <summary>
    /// A manual voucher of a fixed value, redeemed as a document discount.
    /// </summary>
    public class BuoniScontoManuali : ClusterEntityBase
    {
        public BuoniScontoManuali()
        {
            Cluster = ClusterPromozioneEnum.BuoniScontoManuali;
        }

        public decimal Valore { get; set; }
    }
}
