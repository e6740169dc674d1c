using System;

namespace TelnoVex.R1Engine.Enums.Promozioni
{
    /// <summary>
    /// Kind of a promotion cluster. Synonyms used by ValidatorManager and PromozioneValidator share
    /// one value, so both work on the same data.
    /// </summary>
    public enum ClusterPromozioneEnum
    {
        Sconti = 1,
        SCONTO = Sconti,
        Prezzo = 2,
        Prezzi = Prezzo,
        PREZZI = Prezzo,
        Omaggio = 3,
        OMAGGIO = Omaggio,
        Combinata = 4,
        COMBINATA = Combinata,
        Fidelity = 5,
        FIDELITY = Fidelity,
        FidelityProdotto = 6,
        FIDELITYPRODOTTO = FidelityProdotto,
        Buono = 7,
        BUONI = Buono,
        BuonoRiscosso = 8,
        REGALI = 9,
        UltraPersonalizzata = 10,
        ULTRAPERSONALIZZATA = UltraPersonalizzata,
        BuoniScontoManuali = 11,
        BUONISCONTOMANUALI = BuoniScontoManuali
    }

    /// <summary>
    /// Channels a promotion is open to: a set of bits, each channel its own power of two.
    /// </summary>
    [Flags]
    public enum CanalePromozioneEnum
    {
        Pos = 1,
        CASSA = Pos,
        App = 2,
        APP = App,
        BackOffice = 4,
        Portale = 8,
        ECOMMERCE = 16,
        SELFSALE = 32
    }

    /// <summary>
    /// Order of the lines a cluster takes: cheapest first, or dearest first.
    /// </summary>
    public enum RegolaOrdinamentoArticoliEnum
    {
        MenoCaro = 1,
        PiuEconomico = MenoCaro,
        ValoreDecrescente = 2,
        SORT_DESC = ValoreDecrescente,
        NonOrdinare = 3
    }

    /// <summary>
    /// Price a discount applies to; the default (0) is the line's selling price.
    /// </summary>
    public enum RegolaApplicazioneValoreEnum
    {
        PrezzoOrigine = 1
    }

    public enum TipoValiditaEnum
    {
        Giorno = 1,
        Settimana = 2,
        Mese = 3
    }

    /// <summary>
    /// Rank of a price rule; a lower value wins ties between promotions.
    /// </summary>
    public enum Priorita
    {
        PrezziDettaglio = 1,
        PrezziLista = 2,
        PrezziTutti = 3
    }
}
