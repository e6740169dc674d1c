/*
 * Runs Validate for each Motore and checks the discounts it returns, on lines (Righe) or on the
 * whole document (Documento). The tests cover percentage and value discounts, selling prices for
 * single items and for groups of pieces, goods discounts, minimum spend and maximum amount limits,
 * substitute lines and excluded lines. Each test attaches Sconto or Prezzo rules to Promo
 * instances, with ArticoliTarget choosing the lines they act on. The results are compared with
 * totals worked out by hand. A line that gets no discount does not appear in Righe.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class ScontiPrezziTests
    {
        /// <summary>
        /// Wraps one discount in promotion 1 and sets the discount's Id and PromozioneID so it
        /// points back to that promotion.
        /// </summary>
        private static Promozione PromoSconto(Sconto sconto)
        {
            var promo = Promo(1);
            sconto.Id = 1;
            sconto.PromozioneID = 1;
            promo.Sconti.Add(sconto);
            return promo;
        }

        [Theory, Entrambi]
        public void A_percentage_discount_lowers_the_target_lines(Motore m)
        {
            var promo = PromoSconto(new Sconto { ScontoPercentuale = 20m, ArticoliTarget = Codici("A", "B") });

            // 20% off targets A and B only. A at 25 becomes 20.00. B, two pieces at 17.5 (35),
            // becomes 28.00. C is not a target and gets no result line.
            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 25m), Riga(2, "B", 17.5m, 2), Riga(3, "C", 40m)));

            Assert.Equal(new[] { (1, "A", 20.00m), (2, "B", 28.00m) }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.CodiceArticolo, s.Totale)));
            // Every result line carries promotion code P1 and the percentage it applied.
            Assert.All(result.Righe, r => Assert.Equal(("P1", 20m), (r.CodicePromo, r.ScontoPercentuale.Value)));
        }

        [Theory, Entrambi]
        public void A_selling_price_replaces_the_price_of_the_target_lines(Motore m)
        {
            var promo = Promo(1);
            var prezzo = new Prezzo { Id = 1, PromozioneID = 1, PrezzoVendita = 5m, ArticoliTarget = Codici("A", "B") };
            // A PrezzoRiga overrides the rule price for one article: B sells at 3, while A takes
            // the general 5.
            prezzo.PrezzoRighe.Add(new PrezzoRiga { ExtCodiceArticolo = "B", PrezzoVendita = 3m });
            promo.Prezzi.Add(prezzo);

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 8m, 2), Riga(2, "B", 4m), Riga(3, "C", 6m)));

            // A, two pieces at 8, becomes 5 each for a total of 10. B is one piece at 3, and C is
            // left out.
            Assert.Equal(new[] { (1, 5m, 10m), (2, 3m, 3m) }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.PrezzoVendita.Value, s.Totale)));
        }

        [Theory, Entrambi]
        public void Two_prices_with_no_condition_filter_each_price_their_own_target(Motore m)
        {
            var promo = Promo(1);
            promo.Prezzi.Add(new Prezzo { Id = 1, PromozioneID = 1, PrezzoVendita = 1.5m, ArticoliTarget = Codici("PASTA") });
            promo.Prezzi.Add(new Prezzo { Id = 2, PromozioneID = 1, PrezzoVendita = 2.8m, ArticoliTarget = Codici("SUGO") });

            // With no condition on either price, each price acts only on its own target lines, so
            // PASTA gets 1.5 and SUGO 2.8.
            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "PASTA", 2m), Riga(2, "SUGO", 3.5m)));

            Assert.Equal(new[] { ("PASTA", 1.5m), ("SUGO", 2.8m) }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.CodiceArticolo, s.Totale)));
        }

        [Theory, Entrambi]
        public void A_price_for_two_pieces_groups_the_lines_two_by_two(Motore m)
        {
            // Lines 3 and 4 form one group worth 2.00, which beats the 80% discount on B (1.60).
            var prezzo = Promo(1);
            // QtaMinimoTarget 2 applies the price of 1 to groups of two target pieces. Three A
            // lines and one B line make two groups.
            prezzo.Prezzi.Add(new Prezzo { Id = 1, PromozioneID = 1, PrezzoVendita = 1m, QtaMinimoTarget = 2, ArticoliTarget = Codici("A", "B") });
            var sconto = Promo(2);
            sconto.Sconti.Add(new Sconto { Id = 1, PromozioneID = 2, ScontoPercentuale = 80m, ArticoliTarget = Codici("B") });

            var result = Validate(m, new List<Promozione> { prezzo, sconto }, Vendita(Riga(1, "A", 2m), Riga(2, "A", 2m), Riga(3, "B", 2m), Riga(4, "A", 2m)));

            Assert.Equal(new[] { "P1", "P1", "P1", "P1" }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => s.CodicePromo));
        }

        [Theory, Entrambi]
        public void Goods_discount_makes_one_piece_of_every_three_free(Motore m)
        {
            var promo = Promo(1);
            // Multipli 3 with QtaScontoMerce 1 gives one free piece for each set of three target
            // pieces. Tutti targets every line.
            promo.Prezzi.Add(new Prezzo { Id = 1, PromozioneID = 1, ArticoliTarget = Tutti, ScontoMerce = true, QtaScontoMerce = 1, Multipli = 3 });

            // Three pieces at 10 make 30, and one free piece leaves the 20 that the comment below
            // spreads.
            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 10m), Riga(2, "B", 10m), Riga(3, "C", 10m), Riga(4, "D", 10m)));

            // 20 spread over three pieces, the rounding cent on the first; the fourth line waits for
            // a second set.
            Assert.Equal(new[] { (1, 6.66m), (2, 6.67m), (3, 6.67m) }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale)));
        }

        [Theory, Entrambi]
        public void A_value_discount_on_the_total_is_a_document_discount(Motore m)
        {
            // ApplicaSuTotale turns the value discount into a document discount: no line changes,
            // and the 15 appears once in Documento.
            var promo = PromoSconto(new Sconto { ScontoValore = 15m, ApplicaSuTotale = true, ArticoliTarget = Tutti });

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 25m), Riga(2, "B", 40m)));

            Assert.Empty(result.Righe);
            Assert.Equal(15m, Assert.Single(result.Documento).ScontoValore);
        }

        [Theory, Entrambi]
        public void No_discount_below_the_minimum_spend_or_without_a_payment_line(Motore m)
        {
            // MinimoSpesa 50.01 is one cent above the two lines' 50, so the discount is not given.
            var sottoMinimo = Validate(m, new List<Promozione> { PromoSconto(new Sconto { ScontoPercentuale = 20m, MinimoSpesa = 50.01m, ArticoliTarget = Tutti }) },
                Vendita(Riga(1, "A", 25m), Riga(2, "B", 25m)));
            // pagata: false builds the sale without a payment line, which alone blocks the
            // discount.
            var nonPagata = Validate(m, new List<Promozione> { PromoSconto(new Sconto { ScontoPercentuale = 20m, ArticoliTarget = Tutti }) },
                Vendita(new[] { Riga(1, "A", 25m) }, pagata: false));

            Assert.Empty(sottoMinimo.Righe);
            Assert.Empty(nonPagata.Righe);
        }

        [Theory, Entrambi]
        public void A_substitute_line_is_discounted_as_its_original(Motore m)
        {
            var promo = PromoSconto(new Sconto { ScontoPercentuale = 20m, ArticoliTarget = Codici("O") });
            var vendita = Vendita(Riga(1, "S", 8m), Riga(2, "C", 30m));
            var sostituto = new ArticoloSostitutivoItem
            {
                PromozioneID = 1, NumeroRigaSostituto = 1, CodiceArticoloOriginale = "O", CodiceArticoloSostitutivo = "S",
                ArticoloOriginale = new ArticoloContract { Codice = "O" },
                TotaleArticoloOriginale = 10m, PrezzoUnitarioArticoloOriginale = 10m, PrezzoListinoArticoloOriginale = 10m
            };

            var result = Validate(m, new List<Promozione> { promo }, vendita, new List<ArticoloSostitutivoItem> { sostituto });

            var riga = Assert.Single(result.Righe);
            // The line keeps the substitute's number but reports article O. Its total of 8.00 is
            // 20% off O's 10, not off S's 8 (which would give 6.40).
            Assert.Equal((1, "O", 8.00m), (riga.NumeroRiga, riga.CodiceArticolo, riga.Totale));
            // Validate also changes the sale: its total becomes 40, counting O's 10 in place of
            // S's 8 next to C's 30.
            Assert.Equal(40m, vendita.Totale);
        }

        [Theory, Entrambi]
        public void An_excluded_line_gets_nothing_even_when_other_lines_are_tried(Motore m)
        {
            // Dearest first, one piece at most: B takes the discount and C, over the cap, is a
            // potential line, so the engine tries again without B. A stays excluded throughout.
            var promo = PromoSconto(new Sconto
            {
                ScontoPercentuale = 10m, ArticoliTarget = Codici("A", "B", "C"), QtaMassimoTarget = 1,
                RegolaOrdinamento = RegolaOrdinamentoArticoliEnum.ValoreDecrescente
            });

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 50m), Riga(2, "B", 30m), Riga(3, "C", 20m)), escluse: new List<int> { 1 });

            Assert.Equal(2, Assert.Single(result.Righe).NumeroRiga);
        }

        [Theory, Entrambi]
        public void A_rejected_line_does_not_lower_the_amount_checked_against_the_maximum(Motore m)
        {
            // X is rejected (its value discount exceeds its price) and its 9 taken back out; A (18)
            // and B (12.60) would go past the maximum of 30, so B gets nothing.
            var sconto = new Sconto { ScontoPercentuale = 10m, ArticoliTarget = Codici("A", "X", "B"), ImportoMassimo = 30m };
            // The per-article ScontoRiga replaces the 10% for X only.
            sconto.ScontoRighe.Add(new ScontoRiga { ExtCodiceArticolo = "X", ScontoValore = 50m });

            var result = Validate(m, new List<Promozione> { PromoSconto(sconto) }, Vendita(Riga(1, "A", 20m), Riga(2, "X", 10m), Riga(3, "B", 14m)));

            // 18 + 12.60 = 30.60 is over 30. The maximum is checked against the discounted totals
            // of the accepted lines.
            Assert.Equal(1, Assert.Single(result.Righe).NumeroRiga);
        }

        [Theory, Entrambi]
        public void A_discount_on_the_total_that_misses_its_minimum_drops_its_cheapest_line(Motore m)
        {
            // The spend outside the discounted lines must reach 50: with A and B it is 40, so the
            // cheaper B is dropped and A alone leaves 50.
            var promo = PromoSconto(new Sconto { ScontoPercentuale = 50m, ApplicaSuTotale = true, MinimoSpesa = 50m, ArticoliTarget = Codici("A", "B") });

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 60m), Riga(2, "B", 10m), Riga(3, "C", 40m)));

            var riga = Assert.Single(result.Righe);
            // A keeps its full 50% off 60, giving 30.00. Dropping B does not change A's own
            // discount.
            Assert.Equal((1, 30.00m), (riga.NumeroRiga, riga.Totale));
        }
    }
}
