namespace TelnoVex.R1Engine.Enums
{
    /// <summary>
    /// Kind of a sale line. The names of the two vocabularies (ValidatorManager and
    /// PromozioneValidator) that mean the same line share one value.
    /// </summary>
    public enum TipoRigaVenditaEnum
    {
        MERCE = 1,
        Merce = MERCE,
        Articolo = MERCE,
        NormaleNoPromo = MERCE,
        MERCE_OMAGGIO = 2,
        Pagamento = 3,
        SO = Pagamento,
        PagamentoFuoriSistema = 4,
        RS = PagamentoFuoriSistema
    }

    /// <summary>
    /// Sales channel of the sale. Cassa/N and App/A are the same channel in both vocabularies.
    /// </summary>
    public enum CanaleEnum
    {
        Cassa = 1,
        N = Cassa,
        App = 2,
        A = App,
        BackOffice = 3,
        Portale = 4,
        V = 5,
        W = 6
    }

    public enum IntervalloVisitaPremiataEnum
    {
        Settimana = 1,
        Mese = 2,
        Vita = 3
    }

    public enum OperazioneCausaleEnum
    {
        Append = 1
    }
}
