/*
 * Carries the working state of one cluster: its entity, priority and weight, the sale rows
 * assigned to it, rows excluded from the minimum, vouchers and fidelity product items, plus
 * accumulated gifts and fidelity points. The constructor starts every list empty and marks the
 * value as best choice, and equality rests on a single comparison value.
 */
using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.PRM.Entities;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.PRM.Contracts.Responses;

namespace TelnoVex.R1Engine.PRM.Application
{
    public class ClusterValue : IEquatable<ClusterValue>
    {
        public ulong BitId { get; set; }
        public ushort Id { get; set; }
        public int ComparerValue { get; set; }
        public ClusterEntityBase Cluster { get; set; }
        public short Priorita { get; set; }
        public decimal Peso { get; set; }
        internal List<VenditaRigaItem> RigheVendita { get; set; }
        internal List<int> RigheEscluseMinimo { get; set; }
        internal List<BuonoScontoItem> BuoniSconto { get; set; }
        internal List<FidelityProdottoItem> FidelityProdotto { get; set; }
        public bool BestChoice { get; set; }

        public decimal Omaggi { get; set; }
        public decimal PuntiFidelity { get; set; }
        public bool PuntiSuDocumento { get; set; }
        public decimal MoltiplicatorePuntiFidelity { get; set; }
        public string CodiceBuono { get; set; }
        public List<VenditaRigaContract> RighePotenziali { get; set; }
        public List<ClusterValue> ClusterPotenziali { get; set; }

        /// <summary>
        /// All six lists start empty so callers can add to them without null checks; BestChoice
        /// defaults to true.
        /// </summary>
        public ClusterValue()
        {
            RigheVendita = new List<VenditaRigaItem>();
            RigheEscluseMinimo = new List<int>();
            BuoniSconto = new List<BuonoScontoItem>();
            FidelityProdotto = new List<FidelityProdottoItem>();
            RighePotenziali = new List<VenditaRigaContract>();
            ClusterPotenziali = new List<ClusterValue>();
            BestChoice = true;
        }

        /// <summary>
        /// Equality ignores Id, BitId and every list: two values match when ComparerValue is equal,
        /// and null never matches.
        /// </summary>
        public bool Equals(ClusterValue other)
        {
            if (other == null) return false;

            return ComparerValue == other.ComparerValue;
        }
    }
}
