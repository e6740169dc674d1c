/*
 * Calls VisitaPremiataValidator.Validate directly, with no Motore choice, to check how a sale
 * registers a rewarded visit. The tests cover the points it earns, the first-visit and
 * with-purchase flags, completion, and when it returns null because the period already holds its
 * visit, the card is missing or the campaign is complete. Campagna builds a campaign with fixed
 * points and earlier visits counted in days before Giorno. Visita passes the same Causali list as
 * both causale arguments.
 */
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.PRM.Application.Validators;
using TelnoVex.R1Engine.PRM.Contracts.Responses;
using TelnoVex.R1Engine.PRM.Entities.ClusterVisitaPremiata;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class VisitaPremiataTests
    {
        /// <summary>
        /// This single causale matches the CausaleID that every earlier visit built by Campagna
        /// carries.
        /// </summary>
        private static readonly int[] Causali = { 1 };

        /// <summary>
        /// 10 points a visit, 5 more with a purchase of at least 20, 100 in all; the card's earlier
        /// visits are (days before the sale, points, with a purchase).
        /// </summary>
        private static VisitaPremiata Campagna(IntervalloVisitaPremiataEnum intervallo, params (int giorniPrima, int punti, bool conAcquisto)[] visite)
        {
            var vp = new VisitaPremiata { PuntiVisita = 10, PuntiConAcquisto = 5, SogliaMinima = 20m, PuntiTotali = 100, Intervallo = intervallo };
            // With no earlier visits, the campaign has no VisitaPremiataDettaglio at all, and the
            // first test expects such a sale to count as a first visit.
            if (visite.Length > 0)
            {
                var dettaglio = new VisitaPremiataDettaglio();
                foreach (var (giorniPrima, punti, conAcquisto) in visite)
                    dettaglio.VisitaPremiataDettaglioRighe.Add(new VisitaPremiataDettaglioRiga
                    {
                        DataVisita = Giorno.AddDays(-giorniPrima), Punti = punti, ConAcquisto = conAcquisto, ExtCodiceNegozio = "MI01", CausaleID = 1
                    });
                vp.VisitaPremiataDettagli.Add(dettaglio);
            }
            return vp;
        }

        private static RegistrazioneVisitaResponse Visita(VisitaPremiata vp, VenditaContract vendita)
        {
            return VisitaPremiataValidator.Validate(vp, vendita, Causali, Causali);
        }

        [Fact]
        public void A_first_visit_with_a_purchase_earns_all_its_points_and_the_week_is_then_full()
        {
            var prima = Visita(Campagna(IntervalloVisitaPremiataEnum.Settimana), Vendita(Riga(1, "A", 30m)));
            var stessaSettimana = Visita(Campagna(IntervalloVisitaPremiataEnum.Settimana, (2, 15, true)), Vendita(Riga(1, "A", 30m)));

            // 15 is 10 for the visit plus 5 for a purchase of 30, which passes the threshold of
            // 20. Completata stays false because 15 is well short of 100.
            Assert.Equal(((short)15, true, true, false, "CARD1"), (prima.Punti, prima.ConAcquisto, prima.PrimaVisita, prima.Completata, prima.CodFidelity));
            // A visit with a purchase two days earlier already used the week's 15, so nothing is
            // registered.
            Assert.Null(stessaSettimana);
        }

        [Fact]
        public void A_visit_on_the_last_day_of_its_period_still_fills_that_period()
        {
            // Giorno is Wednesday 16 December at 11:00: a visit on Sunday 20 (or Thursday 31) at
            // 11:00, then a sale at 17:00 that day.
            var settimana = Visita(Campagna(IntervalloVisitaPremiataEnum.Settimana, (-4, 15, true)), Vendita(new[] { Riga(1, "A", 30m) }, true, Giorno.AddDays(4).AddHours(6)));
            var mese = Visita(Campagna(IntervalloVisitaPremiataEnum.Mese, (-15, 15, true)), Vendita(new[] { Riga(1, "A", 30m) }, true, Giorno.AddDays(15).AddHours(6)));

            // Both are null: the earlier visit and the sale fall in the same period, which still
            // includes its last day.
            Assert.Null(settimana);
            Assert.Null(mese);
        }

        [Fact]
        public void After_a_visit_without_purchase_the_week_has_room_only_for_purchase_points()
        {
            // A purchase of 30 with a multiple threshold of 10 earns 15, cut to the 5 left of 15.
            var vp = Campagna(IntervalloVisitaPremiataEnum.Settimana, (1, 10, false));
            vp.SogliaMultipla = 10m;

            var conAcquisto = Visita(vp, Vendita(Riga(1, "A", 30m)));
            // Vendita() has no lines, so there is no purchase, and the week's visit points are
            // already taken.
            var senzaAcquisto = Visita(Campagna(IntervalloVisitaPremiataEnum.Settimana, (1, 10, false)), Vendita());

            // PrimaVisita is false because an earlier visit exists, even though it had no
            // purchase.
            Assert.Equal(((short)5, false), (conAcquisto.Punti, conAcquisto.PrimaVisita));
            Assert.Null(senzaAcquisto);
        }

        [Fact]
        public void No_visit_without_a_card_or_once_the_campaign_is_complete()
        {
            var senzaCarta = Vendita(Riga(1, "A", 30m));
            // A null CodFidelity alone blocks the visit, even on a fresh campaign.
            senzaCarta.CodFidelity = null;
            var completa = Campagna(IntervalloVisitaPremiataEnum.Settimana, (10, 15, true));
            // Completa on the card's detail stops registration, whatever points remain.
            completa.VisitaPremiataDettagli.First().Completa = true;

            Assert.Null(Visita(Campagna(IntervalloVisitaPremiataEnum.Settimana), senzaCarta));
            Assert.Null(Visita(completa, Vendita(Riga(1, "A", 30m))));
        }

        [Fact]
        public void A_lifetime_campaign_counts_one_visit_a_day_unless_it_adds_a_purchase()
        {
            // A same-day visit that already had a purchase leaves nothing to add.
            var dopoAcquisto = Visita(Campagna(IntervalloVisitaPremiataEnum.Vita, (0, 15, true)), Vendita(Riga(1, "A", 30m)));
            var aggiungeAcquisto = Visita(Campagna(IntervalloVisitaPremiataEnum.Vita, (0, 10, false)), Vendita(Riga(1, "A", 30m)));
            var giornoDopo = Visita(Campagna(IntervalloVisitaPremiataEnum.Vita, (1, 15, true)), Vendita());

            Assert.Null(dopoAcquisto);
            // Adding a purchase to a same-day visit without one still earns 15.
            Assert.Equal((short)15, aggiungeAcquisto.Punti);
            // A visit the day before counts as another day, so a sale with no lines earns the 10
            // visit points without purchase.
            Assert.Equal(((short)10, false), (giornoDopo.Punti, giornoDopo.ConAcquisto));
        }

        [Fact]
        public void The_campaign_completes_with_its_points_and_the_required_purchases()
        {
            var vp = Campagna(IntervalloVisitaPremiataEnum.Settimana, (14, 15, true), (7, 15, true));
            vp.PuntiTotali = 30;
            vp.TotaleAcquistiObbligatori = 3;

            // Two earlier purchases of 15 each reach the 30 total. This sale is the third purchase
            // that TotaleAcquistiObbligatori 3 requires, so it completes the campaign.
            var terzoAcquisto = Visita(vp, Vendita(Riga(1, "A", 30m)));

            Assert.True(terzoAcquisto.Completata);
        }
    }
}
