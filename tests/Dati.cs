/*
 * Shared fixtures for the theory classes. They build sale contracts and promotions the way a
 * library caller would, and forward each public call to whichever engine class the Motore value
 * names. EntrambiAttribute supplies that value, so every theory marked with it runs once per class
 * and both classes must give the same results. Article targets are JSON predicate strings: Tutti
 * has no predicates, and Codici matches a list of codes. Sales default to Giorno, which falls
 * inside the period of every promotion that Promo builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.DSP.Contracts.Base;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Application.Result;
using TelnoVex.R1Engine.PRM.Entities.Base;
using Xunit.Sdk;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    /// <summary>
    /// The two classes that offer the same public calls.
    /// </summary>
    public enum Motore { Manager, Validator }

    /// <summary>
    /// Runs a theory once through ValidatorManager and once through PromozioneValidator.
    /// </summary>
    public class EntrambiAttribute : DataAttribute
    {
        /// <summary>
        /// Ignores the test method and yields two rows, one per Motore value, so each theory runs
        /// twice.
        /// </summary>
        public override IEnumerable<object[]> GetData(MethodInfo testMethod)
        {
            yield return new object[] { Motore.Manager };
            yield return new object[] { Motore.Validator };
        }
    }

    /// <summary>
    /// Builds sales and promotions the way a caller of the library does, and calls either class.
    /// </summary>
    internal static class Dati
    {
        /// <summary>
        /// A Wednesday, 11:00.
        /// </summary>
        public static readonly DateTime Giorno = new DateTime(2026, 12, 16, 11, 0, 0);
        /// <summary>
        /// A predicate list with no predicates, used where a cluster should target every article.
        /// </summary>
        public const string Tutti = "{\"predicates\":[]}";
        /// <summary>
        /// Every wrapper passes this shop, except GetPromozioniValide when conNegozio is false.
        /// </summary>
        public static readonly NegozioContract Negozio = new NegozioContract { Codice = "MI01" };

        /// <summary>
        /// Builds a predicate on Codice for the listed codes: Codici("A", "B") gives
        /// {"predicates":[{"field":"Codice","operator":"in","value":["A","B"]}]}. The same codes
        /// always give the same text, which lets tests compare targets by string.
        /// </summary>
        public static string Codici(params string[] codici)
        {
            return "{\"predicates\":[{\"field\":\"Codice\",\"operator\":\"in\",\"value\":[" + string.Join(",", codici.Select(c => "\"" + c + "\"")) + "]}]}";
        }

        /// <summary>
        /// A sale line whose unit and list prices are both prezzo and whose Totale is prezzo × qta,
        /// so Riga(3, "A", 6m, 2) totals 12. The type defaults to goods.
        /// </summary>
        public static VenditaRigaContract Riga(int numero, string codice, decimal prezzo, decimal qta = 1, TipoRigaVenditaEnum tipo = TipoRigaVenditaEnum.Merce, bool novita = false)
        {
            return new VenditaRigaContract
            {
                NumeroRiga = numero, CodiceArticolo = codice, Articolo = new ArticoloContract { Codice = codice, Novita = novita },
                TipoRiga = tipo, Qta = qta, PrezzoUnitario = prezzo, PrezzoListino = prezzo, Totale = prezzo * qta
            };
        }

        /// <summary>
        /// A sale of the given goods lines, paid with one payment line (unless pagata is false).
        /// The amount is the sale's Totale; the payment line carries none, since FidelityValidator
        /// takes every line it does not count off the sale total.
        /// </summary>
        public static VenditaContract Vendita(IEnumerable<VenditaRigaContract> merce, bool pagata = true, DateTime? data = null)
        {
            // Every sale is at the till with a loyalty card, and is dated Giorno unless data is
            // given.
            var vendita = new VenditaContract { Data = data ?? Giorno, Canale = CanaleEnum.Cassa, CodFidelity = "CARD1" };
            vendita.Righe.AddRange(merce);
            // Only goods lines count toward Totale and TotaleQta, so gift lines typed
            // MERCE_OMAGGIO and payment lines add nothing. A line of A at 30 plus a gift line
            // still totals 30.
            vendita.Totale = vendita.Righe.Where(w => w.TipoRiga == TipoRigaVenditaEnum.Merce).Sum(s => s.Totale);
            vendita.TotaleQta = vendita.Righe.Where(w => w.TipoRiga == TipoRigaVenditaEnum.Merce).Sum(s => s.Qta);
            // The payment line is numbered 99, clear of the goods line numbers the tests use.
            if (pagata)
                vendita.Righe.Add(new VenditaRigaContract { NumeroRiga = 99, TipoRiga = TipoRigaVenditaEnum.Pagamento });
            return vendita;
        }

        public static VenditaContract Vendita(params VenditaRigaContract[] merce)
        {
            // The params form always adds the payment line.
            return Vendita(merce, true);
        }

        /// <summary>
        /// An active promotion open at the till every day and hour of December 2026.
        /// </summary>
        public static Promozione Promo(int id, short? priorita = null)
        {
            // Priorita stays null unless given; only the tie-break test sets it.
            return new Promozione
            {
                Id = id, Codice = "P" + id, Priorita = priorita, Attiva = true, Canali = CanalePromozioneEnum.Pos,
                DataInizio = new DateTime(2026, 12, 1), DataFine = new DateTime(2026, 12, 31),
                Lunedi = true, Martedi = true, Mercoledi = true, Giovedi = true, Venerdi = true, Sabato = true, Domenica = true
            };
        }

        public static List<Promozione> GetPromozioniValide(Motore m, List<Promozione> promozioni, VenditaContract vendita, bool conNegozio = true)
        {
            // When conNegozio is false, a null shop is passed instead of Negozio.
            var negozio = conNegozio ? Negozio : null;
            return m == Motore.Manager
                ? new ValidatorManager(null).GetPromozioniValide(promozioni, vendita, negozio, CanalePromozioneEnum.Pos)
                : new PromozioneValidator(null).GetPromozioniValide(promozioni, vendita, negozio, CanalePromozioneEnum.CASSA);
        }

        public static ValidatorResult Validate(Motore m, List<Promozione> promozioni, VenditaContract vendita, List<ArticoloSostitutivoItem> sostitutivi = null, List<int> escluse = null)
        {
            // Null lists become empty ones, so callers may omit substitutes and excluded ids.
            sostitutivi ??= new List<ArticoloSostitutivoItem>();
            escluse ??= new List<int>();
            return m == Motore.Manager
                ? new ValidatorManager(null).Validate(promozioni, vendita, Negozio, sostitutivi, escluse)
                : new PromozioneValidator(null).Validate(promozioni, vendita, Negozio, sostitutivi, escluse);
        }

        public static List<OmaggioResult> ValidateOmaggi(Motore m, List<Promozione> promozioni, VenditaContract vendita)
        {
            // Each wrapper builds a new engine instance per call and passes an empty list of
            // substitute articles.
            return m == Motore.Manager
                ? new ValidatorManager(null).ValidateOmaggi(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>())
                : new PromozioneValidator(null).ValidateOmaggi(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>());
        }

        public static List<BuonoScontoResult> ValidateEmissioneBuoni(Motore m, List<Promozione> promozioni, VenditaContract vendita)
        {
            return m == Motore.Manager
                ? new ValidatorManager(null).ValidateEmissioneBuoni(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>(), new List<int>())
                : new PromozioneValidator(null).ValidateEmissioneBuoni(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>(), new List<int>());
        }

        public static List<DocumentoResult> ValidateRiscossioneBuoniValore(Motore m, List<Promozione> promozioni, VenditaContract vendita, List<BuonoRiscosso> buoni)
        {
            // Redemption receives the vouchers separately from the promotion list.
            return m == Motore.Manager
                ? new ValidatorManager(null).ValidateRiscossioneBuoniValore(promozioni, vendita, Negozio, buoni)
                : new PromozioneValidator(null).ValidateRiscossioneBuoniValore(promozioni, vendita, Negozio, buoni);
        }

        public static List<FidelityResult> ValidateFidelity(Motore m, List<Promozione> promozioni, VenditaContract vendita)
        {
            return m == Motore.Manager
                ? new ValidatorManager(null).ValidateFidelity(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>())
                : new PromozioneValidator(null).ValidateFidelity(promozioni, vendita, Negozio, new List<ArticoloSostitutivoItem>());
        }
    }
}
