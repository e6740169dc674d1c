/*
 * Bundles a redeemed voucher's validation response with the promotion and cluster entity it
 * belongs to.
 */
using TelnoVex.R1Engine.PRM.Entities;
using TelnoVex.R1Engine.PRM.Entities.Base;

namespace TelnoVex.R1Engine.PRM.Application
{
    public class BuonoRiscosso
    {
        public Promozione Promozione { get; set; }
        public ClusterEntityBase Cluster { get; set; }
        public Contracts.Responses.BuonoValidoContract Buono { get; set; }
    }
}
