/*
 * Holds one sale line as a promotion changes it: the source line, its starting total, the price
 * and discount applied, and PesoRiga, the weight that validators add up into a cluster's Peso.
 */
using TelnoVex.R1Engine.Common.Contracts;

namespace TelnoVex.R1Engine.PRM.Application
{
    class VenditaRigaItem
    {
        public VenditaRigaContract RigaContract { get; set; }
        public int NumeroRiga { get; set; }
        public string CodiceArticolo { get; set; }
        public decimal Qta { get; set; }
        public decimal Totale { get; set; }

        public decimal TotaleIniziale { get; set; }
        public decimal PrezzoUnitario { get; set; }
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }

        public bool ScontoMerce { get; set; }

        public string CodiceBuono { get; set; } = "";

        public decimal PesoRiga { get; set; }

        /// <summary>
        /// Gruppo is the combination repetition the line belongs to, counted from 1.
        /// </summary>
        public int Gruppo { get; set; }
    }
}
