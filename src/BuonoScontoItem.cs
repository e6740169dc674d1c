/*
 * Holds one discount voucher's optional amount or percentage, its validity window and the minimum
 * spend required.
 */
using System;

namespace TelnoVex.R1Engine.PRM.Application
{
    internal class BuonoScontoItem
    {
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }
        public DateTime DataInizioValidita { get; set; }
        public DateTime DataFineValidita { get; set; }
        public decimal MinimoSpesaUtilizzo { get; set; }
    }
}
