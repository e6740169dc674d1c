/*
 * Immutable holder of an amount, a minimum amount and a quantity, set only through the constructor
 * because the setters are private.
 */
namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    internal class TotaliValutabili
    {
        public decimal Importo { get; private set; }
        public decimal ImportoMinimo { get; private set; }
        public decimal Qta { get; private set; }

        public TotaliValutabili (decimal importo, decimal importoMinimo, decimal qta)
        {
            this.Importo = importo;
            this.ImportoMinimo = importoMinimo;
            this.Qta = qta;
        }

    }
}
