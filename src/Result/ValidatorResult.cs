/*
 * Gathers everything promotion validation yields for one sale, in separate lists by kind (row
 * discounts, document discounts, gifts, vouchers and loyalty points), plus a minimum sale amount.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class ValidatorResult
    {
        public decimal MinimoImportoVendita { get; set; }
        public List<RigaResult> Righe { get; set; }
        public List<DocumentoResult> Documento { get; set; }
        public List<OmaggioResult> Omaggi { get; set; }
        public List<BuonoScontoResult> BuoniSconto { get; set; }
        public List<FidelityResult> PuntiFidelity { get; set; }

        /// <summary>
        /// Every list starts empty, never null, so a result with nothing applied can be returned
        /// and iterated directly.
        /// </summary>
        public ValidatorResult()
        {
            Righe = new List<RigaResult>();
            Documento = new List<DocumentoResult>();
            Omaggi = new List<OmaggioResult>();
            BuoniSconto = new List<BuonoScontoResult>();
            PuntiFidelity = new List<FidelityResult>();
        }
    }
}
