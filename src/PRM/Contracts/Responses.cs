using TelnoVex.R1Engine.Enums;

namespace TelnoVex.R1Engine.PRM.Contracts.Responses
{
    /// <summary>
    /// A voucher presented for redemption, by value or by percentage.
    /// </summary>
    public class BuonoValidoContract
    {
        public string Codice { get; set; }
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }
    }

    /// <summary>
    /// A rewarded visit to register for a loyalty card, with its points.
    /// </summary>
    public class RegistrazioneVisitaResponse
    {
        public OperazioneCausaleEnum Causale { get; set; }
        public string CodFidelity { get; set; }
        public short Punti { get; set; }
        public bool ConAcquisto { get; set; }
        public bool PrimaVisita { get; set; }
        public bool Completata { get; set; }
    }
}
