/*
 * Builds the redemption option for a BuoniScontoManuali voucher. It returns an empty list if an
 * applied cluster already matches the voucher's promotion, id and cluster. Otherwise it returns
 * one cluster value that carries the code of the voucher presented, is not marked best choice, and
 * is weighted by the voucher's Valore.
 */
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.PRM.Contracts.Responses;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoni;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoniScontoManuali;
using System.Collections.Generic;
using System.Linq;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public class BuoniManualiValidator
    {
        public static List<ClusterValue> ValidateRiscossione(
            BuoniScontoManuali buono,
            VenditaContract vendita,
            BuonoValidoContract sconto,
            List<ClusterValue> righeGlobaliApplicate)
        {
            var clusterConfig = new List<ClusterValue>();

            // All three keys must match, so the same voucher cluster is never added twice to one
            // sale.
            if (righeGlobaliApplicate.Any(w => w.Cluster.PromozioneID == buono.PromozioneID
                   && w.Cluster.Id == buono.Id && w.Cluster.Cluster == buono.Cluster))
                return clusterConfig;


            var clusterValues = new ClusterValue()
            {
                Cluster = buono,
                CodiceBuono = sconto.Codice,
                BestChoice= false,
                Peso = buono.Valore
            };

            clusterConfig.Add(clusterValues);

            return clusterConfig;

        }
    }
}
