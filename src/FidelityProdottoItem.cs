/*
 * Links a sale row contract to its article code, row number and quantity as one plain record.
 */
using TelnoVex.R1Engine.Common.Contracts;

namespace TelnoVex.R1Engine.PRM.Application
{
    public class FidelityProdottoItem
    {
        public VenditaRigaContract RigaContract { get; set; }
        public string CodiceArticolo { get; set; }
        public int NumeroRiga { get; set; }
        public decimal Qta { get; set; }
    }
}
