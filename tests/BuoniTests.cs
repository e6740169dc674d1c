/*
 * Checks voucher issuing and voucher redemption against both engine classes, with each theory
 * running twice through the Entrambi data. Vouchers are Buono clusters inside promotions built by
 * Dati.Promo. ValidateEmissioneBuoni issues them from a sale, and ValidateRiscossioneBuoniValore
 * redeems them from BuonoRiscosso items, each of which pairs a promotion, its cluster and a
 * voucher contract. Issue tests compute expected validity dates from DateTime.Today, so the
 * expected periods move with the day the tests run. Redemption tests check which vouchers become
 * document discounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Contracts.Responses;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoni;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoniScontoManuali;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class BuoniTests
    {
        /// <summary>
        /// Wraps one voucher cluster in a fresh promotion. The cluster id is always 1, so
        /// promotions are told apart only by their own id and their code, "P" plus the id.
        /// </summary>
        private static Promozione PromoBuono(int id, Buono buono)
        {
            var promo = Promo(id);
            buono.Id = 1;
            buono.PromozioneID = id;
            promo.Buoni.Add(buono);
            return promo;
        }

        /// <summary>
        /// A daily voucher template. It is issued on spends over 20 and is worth 10 off a later
        /// spend of 30. It is valid from the day after the sale for a 7-day interval, and numero
        /// sets how many chained vouchers one sale earns.
        /// </summary>
        private static Buono Giornaliero(int numero) => new Buono
        {
            MinimoSpesaEmissione = 20m, MinimoSpesaUtilizzo = 30m, Valore = 10m, NumeroBuoniDaEmettere = numero,
            TipoInizioValidita = TipoValiditaEnum.Giorno, GiorniInizioValidita = 1,
            TipoIntervalloValidita = TipoValiditaEnum.Giorno, GiorniIntervalloValidita = 7
        };

        /// <summary>
        /// Builds a redeemed voucher for a promotion. The cluster is the promotion's first voucher,
        /// or null when it has none, and the contract carries the code with either a value or a
        /// percentage.
        /// </summary>
        private static BuonoRiscosso Riscosso(Promozione promo, decimal? valore, decimal? percentuale = null, string codice = "BV1")
        {
            var cluster = promo.Buoni.FirstOrDefault();
            return new BuonoRiscosso
            {
                Promozione = promo, Cluster = cluster,
                Buono = new BuonoValidoContract { Codice = codice, ScontoValore = valore, ScontoPercentuale = percentuale }
            };
        }

        [Theory, Entrambi]
        public void A_sale_earns_chained_vouchers_each_starting_the_day_after_the_previous_ends(Motore m)
        {
            // P1 issues two vouchers and P2 one, both from the same template.
            var p1 = PromoBuono(1, Giornaliero(2));
            var p2 = PromoBuono(2, Giornaliero(1));
            var oggi = DateTime.Today;

            // The spend of 25 passes the issue minimum of 20 for both promotions.
            var buoni = ValidateEmissioneBuoni(m, new List<Promozione> { p1, p2 }, Vendita(Riga(1, "A", 25m)));

            // Traced from today, the first voucher runs from day 1 to day 8. The second P1 voucher
            // starts on day 9, the day after the first one ends, and runs to day 16.
            Assert.Equal(new[]
            {
                ("P1", oggi.AddDays(1), oggi.AddDays(8)), ("P1", oggi.AddDays(9), oggi.AddDays(16)), ("P2", oggi.AddDays(1), oggi.AddDays(8))
            }, buoni.OrderBy(o => o.CodicePromo).ThenBy(o => o.DataInizioValidita).Select(s => (s.CodicePromo, s.DataInizioValidita, s.DataFineValidita)));
            // Every issued voucher keeps the template's value of 10, no percentage, and the use
            // minimum of 30.
            Assert.All(buoni, b => Assert.Equal((10m, (decimal?)null, 30m), (b.ScontoValore.Value, b.ScontoPercentuale, b.MinimoSpesaUtilizzo)));
            // The call is expected to write each promotion's code onto its voucher cluster, so the
            // input entities change.
            Assert.Equal(new[] { "P1", "P2" }, new[] { p1, p2 }.Select(s => s.Buoni.Single().CodicePromozione));
        }

        [Theory, Entrambi]
        public void Vouchers_run_by_week_by_month_or_on_fixed_dates(Motore m)
        {
            var settimana = Giornaliero(2);
            // Switches both the start and the interval from days to weeks.
            settimana.TipoInizioValidita = settimana.TipoIntervalloValidita = TipoValiditaEnum.Settimana;
            var mese = Giornaliero(1);
            mese.ScontoPercentuale = 15m;
            mese.TipoInizioValidita = mese.TipoIntervalloValidita = TipoValiditaEnum.Mese;
            var fisse = Giornaliero(5);
            fisse.DateFisse = true;
            fisse.BuonoDateFisse.Add(new BuonoDataFissa { DataInizioValidita = new DateTime(2027, 1, 1), DataFineValidita = new DateTime(2027, 1, 31) });
            var oggi = DateTime.Today;
            // ((int)DayOfWeek + 6) % 7 counts the days since Monday, so this gives the next Monday
            // and never today. On a Wednesday (3), (3+6)%7 = 2, and 7-2 = 5 days ahead; on a
            // Monday it gives 7.
            var lunedi = oggi.AddDays(7 - ((int)oggi.DayOfWeek + 6) % 7);
            // The first day of next month, where a monthly voucher starts.
            var primoDelMese = new DateTime(oggi.Year, oggi.Month, 1).AddMonths(1);

            var buoni = ValidateEmissioneBuoni(m, new List<Promozione> { PromoBuono(1, settimana), PromoBuono(2, mese), PromoBuono(3, fisse) }, Vendita(Riga(1, "A", 25m)));

            // Weekly vouchers run Monday to Sunday and chain a week later. The monthly one covers
            // a whole calendar month. The fixed-date one takes its dates from the BuonoDataFissa
            // row and issues a single voucher despite a count of 5.
            Assert.Equal(new[]
            {
                ("P1", lunedi, lunedi.AddDays(6)), ("P1", lunedi.AddDays(7), lunedi.AddDays(13)),
                ("P2", primoDelMese, primoDelMese.AddMonths(1).AddDays(-1)), ("P3", new DateTime(2027, 1, 1), new DateTime(2027, 1, 31))
            }, buoni.OrderBy(o => o.CodicePromo).ThenBy(o => o.DataInizioValidita).Select(s => (s.CodicePromo, s.DataInizioValidita, s.DataFineValidita)));
            // Only the monthly voucher carries a percentage, 15.
            Assert.Equal(15m, buoni.Single(s => s.CodicePromo == "P2").ScontoPercentuale);
        }

        [Theory, Entrambi]
        public void No_voucher_at_the_issue_minimum_without_its_condition_article_or_a_payment_line(Motore m)
        {
            var condizionato = Giornaliero(1);
            // Requires article Z in the sale, which none of these sales hold.
            condizionato.ArticoliCondizioneEmissione = Codici("Z");
            // An unpaid sale, then an out-of-system payment line added under the number 99 that
            // the paid variant would use.
            var fuoriSistema = Vendita(new[] { Riga(1, "A", 25m) }, pagata: false);
            fuoriSistema.Righe.Add(new Common.Contracts.VenditaRigaContract { NumeroRiga = 99, TipoRiga = TipoRigaVenditaEnum.PagamentoFuoriSistema });

            // A spend of exactly 20 equals the issue minimum and issues nothing, so the spend must
            // exceed the minimum.
            Assert.Empty(ValidateEmissioneBuoni(m, new List<Promozione> { PromoBuono(1, Giornaliero(1)) }, Vendita(Riga(1, "A", 20m))));
            Assert.Empty(ValidateEmissioneBuoni(m, new List<Promozione> { PromoBuono(1, condizionato) }, Vendita(Riga(1, "A", 25m))));
            Assert.Empty(ValidateEmissioneBuoni(m, new List<Promozione> { PromoBuono(1, Giornaliero(1)) }, fuoriSistema));
        }

        [Theory, Entrambi]
        public void A_value_voucher_and_a_manual_voucher_are_document_discounts(Motore m)
        {
            // A value voucher with a use minimum of 20, against a sale of 50.
            var promoValore = PromoBuono(1, new Buono { MinimoSpesaUtilizzo = 20m });
            var promoManuale = Promo(2);
            // A manual voucher cluster whose value of 5 sits on the cluster; its contract below
            // carries no ScontoValore.
            var manuale = new BuoniScontoManuali { Id = 1, PromozioneID = 2, Valore = 5m };

            // The promotion list is empty, because each redeemed voucher brings its own promotion.
            var documento = ValidateRiscossioneBuoniValore(m, new List<Promozione>(), Vendita(Riga(1, "A", 50m)), new List<BuonoRiscosso>
            {
                Riscosso(promoValore, 10m),
                new BuonoRiscosso { Promozione = promoManuale, Cluster = manuale, Buono = new BuonoValidoContract { Codice = "BM1" } },
            });

            // Both come back as document discounts: the manual one with its cluster value of 5,
            // and the value voucher with the 10 from its contract.
            Assert.Equal(new[] { ("BM1", "P2", 5m), ("BV1", "P1", 10m) },
                documento.OrderBy(o => o.CodiceBuono).Select(s => (s.CodiceBuono, s.CodicePromo, s.ScontoValore.Value)));
        }

        [Theory, Entrambi]
        public void A_value_voucher_needs_a_spend_of_its_face_value_and_a_sale_above_zero(Motore m)
        {
            // The use minimum of 10 is raised to the face value of 25.
            var sottoValore = ValidateRiscossioneBuoniValore(m, new List<Promozione>(), Vendita(Riga(1, "A", 20m)),
                new List<BuonoRiscosso> { Riscosso(PromoBuono(1, new Buono { MinimoSpesaUtilizzo = 10m }), 25m) });
            // The sale total is 0, so even a voucher of 5 with no use minimum gives nothing.
            var aZero = ValidateRiscossioneBuoniValore(m, new List<Promozione>(), Vendita(Riga(1, "A", 0m)),
                new List<BuonoRiscosso> { Riscosso(PromoBuono(1, new Buono()), 5m) });

            Assert.Empty(sottoValore);
            Assert.Empty(aZero);
        }
    }
}
