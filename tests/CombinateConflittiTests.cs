/*
 * Checks bundle (Combinata), personal price (UltraPersonalizzata), price and discount clusters
 * through Validate, and how the engine settles sale lines claimed by more than one promotion. Each
 * helper wraps one cluster in a promotion from Dati.Promo, with articles targeted through the
 * Codici predicate text. Results are read from ValidatorResult.Righe, where each expected entry
 * carries the promotion that won the line, its total and, for bundles, the set it belongs to. Sale
 * lines absent from an expected list are lines left without any result.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterCombinate;
using TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;
using TelnoVex.R1Engine.PRM.Entities.ClusterUltraPersonalizzata;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class CombinateConflittiTests
    {
        /// <summary>
        /// Always builds promotion 1. Each (codice, qta) pair becomes one bundle group that needs
        /// qta pieces of that article.
        /// </summary>
        private static Promozione PromoCombinata(Combinata combinata, params (string codice, decimal qta)[] gruppi)
        {
            var promo = Promo(1);
            combinata.Id = 1;
            combinata.PromozioneID = 1;
            foreach (var (codice, qta) in gruppi)
                combinata.CombinataRighe.Add(new CombinataArticoliTarget { ArticoliTarget = Codici(codice), Qta = qta });
            promo.Combinate.Add(combinata);
            return promo;
        }

        /// <summary>
        /// A personal-price promotion with an optional priority. With no target given it targets
        /// Tutti, and each (codice, prezzo) pair becomes a price row for that article.
        /// </summary>
        private static Promozione PromoUP(int id, short? priorita, UltraPersonalizzata up, params (string codice, decimal prezzo)[] prezzi)
        {
            var promo = Promo(id, priorita);
            up.Id = 1;
            up.PromozioneID = id;
            up.ArticoliTarget ??= Tutti;
            foreach (var (codice, prezzo) in prezzi)
                up.UPRighe.Add(new UltraPersonalizzataRiga { ExtCodiceArticolo = codice, PrezzoVendita = prezzo });
            promo.UltraPersonalizzate.Add(up);
            return promo;
        }

        /// <summary>
        /// A percentage discount with a minimum spend and a maximum target quantity over the listed
        /// codes. The tests pass 0 for the maximum, and a maximum of 0 does not stop the 30%
        /// discount in the heavier-benefit test.
        /// </summary>
        private static Promozione PromoSconto(int id, decimal percentuale, decimal minimo, decimal massimo, params string[] codici)
        {
            var promo = Promo(id);
            promo.Sconti.Add(new Sconto { Id = 1, PromozioneID = id, ScontoPercentuale = percentuale, MinimoSpesa = minimo, QtaMassimoTarget = massimo, ArticoliTarget = Codici(codici) });
            return promo;
        }

        [Theory, Entrambi]
        public void A_bundle_is_sold_for_its_amount_once_per_full_set(Motore m)
        {
            // One set is one A plus one B, sold together for 10.
            var promo = PromoCombinata(new Combinata { Importo = 10m }, ("A", 1), ("B", 1));

            // Five lines make two full A+B sets; the third A has no B to pair with.
            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 8m), Riga(2, "B", 6m), Riga(3, "A", 8m), Riga(4, "B", 6m), Riga(5, "A", 8m)));

            Assert.Equal(new[] { (1, 5m, 1), (2, 5m, 1), (3, 5m, 2), (4, 5m, 2) },
                result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale, s.Gruppo)));
        }

        [Theory, Entrambi]
        public void The_rounding_cent_of_a_bundle_is_in_the_last_line_total(Motore m)
        {
            // One set of three A for 10.
            var promo = PromoCombinata(new Combinata { Importo = 10m }, ("A", 3));

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 5m), Riga(2, "A", 5m), Riga(3, "A", 5m)));

            var righe = result.Righe.OrderBy(o => o.NumeroRiga).ToList();
            // 10 / 3 rounds to 3.33 twice, and the last line takes 10 - 6.66 = 3.34.
            Assert.Equal(new[] { 3.33m, 3.33m, 3.34m }, righe.Select(s => s.Totale));
            // The last line's unit price carries the same extra cent.
            Assert.Equal(3.34m, righe[2].PrezzoVendita);
        }

        [Theory, Entrambi]
        public void A_bundle_needs_every_group_and_stops_at_its_maximum(Motore m)
        {
            // The second sale line is C, so the B group is never filled and no line gets a result.
            var mancaB = Validate(m, new List<Promozione> { PromoCombinata(new Combinata { Importo = 10m }, ("A", 1), ("B", 1)) },
                Vendita(Riga(1, "A", 8m), Riga(2, "C", 6m)));
            // Half off each set, applied to at most one set.
            var unaVolta = Validate(m, new List<Promozione> { PromoCombinata(new Combinata { ScontoPercentuale = 50m, QtaMassimoTarget = 1 }, ("A", 1), ("B", 1)) },
                Vendita(Riga(1, "A", 8m), Riga(2, "B", 6m), Riga(3, "A", 8m), Riga(4, "B", 6m)));

            Assert.Empty(mancaB.Righe);
            // Only the first set is halved, 8 to 4 and 6 to 3, while the second set stays out.
            Assert.Equal(new[] { (1, 4m), (2, 3m) }, unaVolta.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale)));
        }

        [Theory, Entrambi]
        public void Multi_piece_lines_and_target_amounts_alone_give_a_bundle_without_error(Motore m)
        {
            // Each set takes whole lines: two lines of 2 pieces fill one set of 2, not two.
            var pezzi = Validate(m, new List<Promozione> { PromoCombinata(new Combinata { ScontoPercentuale = 50m }, ("A", 2)) },
                Vendita(Riga(1, "A", 8m, 2), Riga(2, "A", 8m, 2)));
            // Every target has its own amount, so nothing is left to spread over the others.
            var importi = PromoCombinata(new Combinata { Importo = 10m }, ("A", 1), ("B", 1));
            // Codici builds the same text for the same codes, so comparing strings picks the A
            // row. A gets 4 and B gets 3.
            importi.Combinate.Single().CombinataRighe.ToList().ForEach(f => f.Importo = f.ArticoliTarget == Codici("A") ? 4m : 3m);
            var conImporti = Validate(m, new List<Promozione> { importi }, Vendita(Riga(1, "A", 8m), Riga(2, "B", 6m)));

            // Each line totals 16 (8 × 2 pieces) and is halved to 8.
            Assert.Equal(new[] { (1, 8m), (2, 8m) }, pezzi.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale)));
            // The target amounts 4 and 3 become the line totals, instead of a share of the
            // bundle's 10.
            Assert.Equal(new[] { (1, 4m), (2, 3m) }, conImporti.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale)));
        }

        [Theory, Entrambi]
        public void A_personal_price_replaces_the_price_of_the_listed_articles(Motore m)
        {
            // Price rows for A at 7 and B at 4; C has none.
            var promo = PromoUP(1, null, new UltraPersonalizzata(), ("A", 7m), ("B", 4m));

            var result = Validate(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 10m), Riga(2, "B", 5m), Riga(3, "C", 3m)));

            // The C line has no price row, so it gets no result.
            Assert.Equal(new[] { (1, 7m), (2, 4m) }, result.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.Totale)));
        }

        [Theory, Entrambi]
        public void Personal_prices_count_only_priced_lines_toward_the_target_quantities(Motore m)
        {
            // X has no price row: its 2 pieces take no place under the maximum of 2 pieces.
            var conMassimo = Validate(m, new List<Promozione> { PromoUP(1, null, new UltraPersonalizzata { QtaMassimoTarget = 2 }, ("A", 7m), ("B", 4m)) },
                Vendita(Riga(1, "A", 10m), Riga(2, "X", 9m, 2), Riga(3, "B", 5m)));
            var sottoMinimo = Validate(m, new List<Promozione> { PromoUP(1, null, new UltraPersonalizzata { QtaMinimoTarget = 2 }, ("A", 7m)) },
                Vendita(Riga(1, "X", 9m), Riga(2, "A", 10m)));

            // The A and B lines, one piece each, both fit under the maximum of 2.
            Assert.Equal(new[] { 1, 3 }, conMassimo.Righe.Select(s => s.NumeroRiga).OrderBy(o => o));
            // Only the A line is priced, and its one piece is under the minimum of 2, so the
            // promotion gives nothing.
            Assert.Empty(sottoMinimo.Righe);
        }

        /// <summary>
        /// A fixed-price promotion with a minimum and a maximum target quantity over the listed
        /// codes.
        /// </summary>
        private static Promozione PromoPrezzo(int id, decimal prezzo, decimal minimo, decimal massimo, params string[] codici)
        {
            var promo = Promo(id);
            promo.Prezzi.Add(new Prezzo { Id = 1, PromozioneID = id, PrezzoVendita = prezzo, QtaMinimoTarget = minimo, QtaMassimoTarget = massimo, ArticoliTarget = Codici(codici) });
            return promo;
        }

        [Theory, Entrambi]
        public void Each_sale_line_gets_one_result_when_conflicts_chain(Motore m)
        {
            // The alternatives that beat a two-line winner take line 4 too, which no later value
            // may take again.
            var alternative = Validate(m, new List<Promozione> { PromoSconto(1, 80m, 0, 1, "A", "D"), PromoPrezzo(2, 3m, 2, 0, "A", "B", "C"), PromoSconto(3, 70m, 0, 0, "A", "D"), PromoPrezzo(4, 5m, 2, 2, "A", "C") },
                Vendita(Riga(1, "A", 4m), Riga(2, "A", 9m), Riga(3, "C", 3m), Riga(4, "A", 8m), Riga(5, "A", 6m), Riga(6, "C", 3m)));
            // The alternatives weighed against P2 on lines 1 and 3 lose, and stay out.
            var scartate = Validate(m, new List<Promozione> { PromoPrezzo(1, 5m, 0, 1, "B", "D"), PromoPrezzo(2, 2m, 2, 2, "A", "B", "C"), PromoPrezzo(3, 3m, 0, 0, "A", "B", "D") },
                Vendita(Riga(1, "B", 7m), Riga(2, "C", 2m), Riga(3, "C", 4m), Riga(4, "D", 7m), Riga(5, "A", 9m)));
            // P3 on lines 4 and 5 reaches the second pass by line 4, while P1 already holds line 5.
            var secondoGiro = Validate(m, new List<Promozione> { PromoPrezzo(1, 2m, 1, 0, "B"), PromoPrezzo(2, 4m, 0, 2, "A", "B", "C", "D"), PromoPrezzo(3, 4m, 2, 0, "B", "C") },
                Vendita(Riga(1, "C", 5m), Riga(2, "C", 8m), Riga(3, "B", 2m), Riga(4, "C", 5m), Riga(5, "B", 5m), Riga(6, "A", 7m)));
            // P4 on lines 1 and 5 loses line 1 to P1, and cannot win it back through line 5.
            var perdente = Validate(m, new List<Promozione> { PromoSconto(1, 70m, 0, 1, "D"), PromoSconto(2, 10m, 0, 0, "A", "B"), PromoPrezzo(3, 5m, 0, 2, "D"), PromoPrezzo(4, 5m, 2, 0, "B", "D") },
                Vendita(Riga(1, "D", 7m), Riga(2, "A", 7m), Riga(3, "C", 8m), Riga(4, "C", 6m), Riga(5, "B", 6m), Riga(6, "D", 9m)));

            Assert.Equal(new[] { (1, "P1"), (2, "P4"), (4, "P4"), (5, "P3") }, alternative.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.CodicePromo)));
            Assert.Equal(new[] { (1, "P2"), (3, "P2"), (4, "P3"), (5, "P3") }, scartate.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.CodicePromo)));
            Assert.Equal(new[] { (1, "P3"), (2, "P3"), (4, "P2"), (5, "P1"), (6, "P2") }, secondoGiro.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.CodicePromo)));
            Assert.Equal(new[] { (1, "P1"), (2, "P2"), (5, "P2"), (6, "P3") }, perdente.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.CodicePromo)));
        }

        [Theory, Entrambi]
        public void The_heavier_benefit_wins_a_line_claimed_twice(Motore m)
        {
            // P1 takes 10% and P2 30% of the same A line; the C line is outside both.
            var result = Validate(m, new List<Promozione> { PromoSconto(1, 10m, 0, 0, "A", "B"), PromoSconto(2, 30m, 0, 0, "A", "B") }, Vendita(Riga(1, "A", 20m), Riga(2, "C", 5m)));

            var riga = Assert.Single(result.Righe);
            // 30% off 20 leaves 14.
            Assert.Equal(("P2", 14.00m), (riga.CodicePromo, riga.Totale));
        }

        [Theory, Entrambi]
        public void The_lower_priority_value_breaks_a_tie(Motore m)
        {
            // Both promotions price A at 7, so the benefit ties.
            var result = Validate(m, new List<Promozione>
            {
                PromoUP(1, 5, new UltraPersonalizzata(), ("A", 7m)),
                PromoUP(2, 1, new UltraPersonalizzata(), ("A", 7m)),
            }, Vendita(Riga(1, "A", 10m)));

            // P2, with priority 1, wins over P1 with priority 5.
            Assert.Equal("P2", Assert.Single(result.Righe).CodicePromo);
        }

        [Theory, Entrambi]
        public void A_missed_minimum_drops_the_cheapest_line_and_the_rest_is_evaluated_again(Motore m)
        {
            // The spend outside the discounted lines must reach 50: with A and B it is 40, without
            // B it is 60.
            var result = Validate(m, new List<Promozione> { PromoSconto(1, 10m, 50m, 0, "A", "B") }, Vendita(Riga(1, "A", 30m), Riga(2, "B", 20m), Riga(3, "C", 40m)));
            // The line dropped from the price at 1.00 is then taken by the price at 1.50, which
            // gave nothing while the first price held every A.
            var prezzi = Promo(1);
            // A price of 1.00 for A, allowed only while the spend outside its lines reaches 5.
            prezzi.Prezzi.Add(new Prezzo { Id = 1, PromozioneID = 1, PrezzoVendita = 1m, MinimoSpesa = 5m, ArticoliTarget = Codici("A") });
            // A second price row in the same promotion, cluster id 2, at 1.50 for any A.
            prezzi.Prezzi.Add(new Prezzo { Id = 2, PromozioneID = 1, PrezzoVendita = 1.5m, ArticoliTarget = Codici("A") });
            // At 1.00 on both A lines, the outside spend is only W's 4. Dropping the cheapest A,
            // the line at 2, raises it to 6.
            var riprezzata = Validate(m, new List<Promozione> { prezzi }, Vendita(Riga(1, "A", 2m), Riga(2, "A", 3m), Riga(3, "W", 4m)));

            // B, at 20 the cheapest line, is dropped, leaving only the A line discounted.
            Assert.Equal(1, Assert.Single(result.Righe).NumeroRiga);
            // The result reports the minimum spend of 50 that was checked.
            Assert.Equal(50m, result.MinimoImportoVendita);
            // The A line at 3 keeps the price of 1.00 under cluster 1, and the dropped A line
            // falls to cluster 2 at 1.50.
            Assert.Equal(new[] { (1, 2, 1.5m), (2, 1, 1m) }, riprezzata.Righe.OrderBy(o => o.NumeroRiga).Select(s => (s.NumeroRiga, s.ClusterId, s.Totale)));
        }
    }
}
