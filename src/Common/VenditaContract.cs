using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Enums;

namespace TelnoVex.R1Engine.Common.Contracts
{
    /// <summary>
    /// A sale: its lines, totals, channel and customer. Totale and TotaleQta are filled by the
    /// caller; the validators correct Totale in place when substitute articles are swapped back.
    /// </summary>
    public class VenditaContract
    {
        public List<VenditaRigaContract> Righe { get; set; } = new List<VenditaRigaContract>();
        public decimal Totale { get; set; }
        /// <summary>
        /// Piece count of the sale.
        /// </summary>
        public decimal TotaleQta { get; set; }
        public CanaleEnum Canale { get; set; }
        public DateTime Data { get; set; }
        public bool NuovoCliente { get; set; }
        public int ClusterFidelityID { get; set; }
        public string CodFidelity { get; set; }
    }

    /// <summary>
    /// One sale line. Sconto is a percentage; PromoEvaluation and ClustersValueId are working
    /// fields the validators rebuild on each pass.
    /// </summary>
    public class VenditaRigaContract
    {
        public int NumeroRiga { get; set; }
        public string CodiceArticolo { get; set; }
        public ArticoloContract Articolo { get; set; }
        public TipoRigaVenditaEnum TipoRiga { get; set; }
        public decimal Qta { get; set; }
        public decimal Totale { get; set; }
        public decimal PrezzoUnitario { get; set; }
        public decimal PrezzoListino { get; set; }
        public decimal Sconto { get; set; }
        public ulong PromoEvaluation { get; set; }
        public List<ushort> ClustersValueId { get; set; } = new List<ushort>();
    }
}
