/*
 * Builds one sale and one promotion in memory, runs them through ValidatorManager.Validate and
 * prints each line of the returned result. The sale holds three goods lines and a payment line.
 * The promotion carries a single percentage-discount cluster, and its article filter is a JSON
 * predicate on the article code. The store is given only its code, and the substitute-article list
 * and the int list are passed empty.
 */
using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.DSP.Contracts.Base;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Application;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;

// A sale of two shirts and a pair of trousers, paid at the till, and a 20% discount on the
// shirts (articles whose code is TSHIRT or POLO).
var vendita = new VenditaContract { Data = new DateTime(2026, 12, 14, 11, 30, 0), Canale = CanaleEnum.Cassa, Totale = 100m, TotaleQta = 3 };
// Riga puts the same code in CodiceArticolo and Articolo.Codice, and the same amount in unit
// price, list price and total for a single piece.
vendita.Righe.Add(Riga(1, "TSHIRT", 25m));
vendita.Righe.Add(Riga(2, "POLO", 35m));
vendita.Righe.Add(Riga(3, "JEANS", 40m));
// The payment line has no article, price or quantity, so only its TipoRiga sets it apart from the
// goods lines.
vendita.Righe.Add(new VenditaRigaContract { NumeroRiga = 4, TipoRiga = TipoRigaVenditaEnum.Pagamento });

// All seven day flags are on and no hours are set, so every hour of every weekday qualifies;
// Canali holds only the Pos bit.
var promozione = new Promozione
{
    Id = 1, Codice = "SHIRT20", Attiva = true, Canali = CanalePromozioneEnum.Pos,
    DataInizio = new DateTime(2026, 12, 1), DataFine = new DateTime(2026, 12, 31),
    Lunedi = true, Martedi = true, Mercoledi = true, Giovedi = true, Venerdi = true, Sabato = true, Domenica = true
};
// ArticoliTarget follows the FilterContract shape: one predicate with operator in and an array
// value, which FilterHelper turns into an Enumerable.Contains call over the two codes.
promozione.Sconti.Add(new Sconto
{
    Id = 1, PromozioneID = 1, ScontoPercentuale = 20m,
    ArticoliTarget = "{\"predicates\":[{\"field\":\"Codice\",\"operator\":\"in\",\"value\":[\"TSHIRT\",\"POLO\"]}]}"
});

var risultato = new ValidatorManager(new ConsoleLogger())
    .Validate(new List<Promozione> { promozione }, vendita, new NegozioContract { Codice = "MI01" }, new List<ArticoloSostitutivoItem>(), new List<int>());

Console.WriteLine("Discounted lines:");
foreach (var r in risultato.Righe)
    Console.WriteLine($"  {r.CodicePromo}: line {r.NumeroRiga} {r.CodiceArticolo}, discount {r.ScontoPercentuale}%, new total {r.Totale}");

static VenditaRigaContract Riga(int numero, string codice, decimal prezzo) => new VenditaRigaContract
{
    NumeroRiga = numero, CodiceArticolo = codice, Articolo = new ArticoloContract { Codice = codice },
    TipoRiga = TipoRigaVenditaEnum.Merce, Qta = 1, PrezzoUnitario = prezzo, PrezzoListino = prezzo, Totale = prezzo
};

class ConsoleLogger : ILoggerValidator
{
    /// <summary>
    /// Log messages are dropped and only Error messages reach standard error, so the console shows
    /// just the printed lines and any errors.
    /// </summary>
    public void Log(string message) { }
    public void Error(string message) => Console.Error.WriteLine(message);
}
