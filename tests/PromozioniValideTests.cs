/*
 * Checks that GetPromozioniValide, run for each Motore the Entrambi data supplies, keeps a
 * promotion only when it passes every filter: active flag, start and end dates, channel, new
 * customer, weekday and hour window, store and loyalty cluster. The tests start from Promo
 * instances that pass and then change fields, so a dropped promotion points at the filter that
 * rejected it. The last test shows that a store filter drops the promotion when the sale has no
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.Base;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class PromozioniValideTests
    {
        /// <summary>
        /// The store filter is a JSON predicate list matching store code MI01. The tests build the
        /// non-matching variant by swapping the code to RM01 instead of writing a second literal.
        /// </summary>
        private const string NegozioMI01 = "{\"predicates\":[{\"field\":\"Codice\",\"operator\":\"eq\",\"value\":\"MI01\"}]}";

        [Theory, Entrambi]
        public void Keeps_only_the_promotions_that_apply_to_the_sale(Motore m)
        {
            var valida = Promo(1);
            var scaduta = Promo(2);
            // An end date earlier than the sale's date makes this one expired. The third promotion
            // differs only in its store filter.
            scaduta.DataFine = new DateTime(2026, 12, 10);
            var altroNegozio = Promo(3);
            altroNegozio.Negozi = NegozioMI01.Replace("MI01", "RM01");

            var valide = GetPromozioniValide(m, new List<Promozione> { valida, scaduta, altroNegozio }, Vendita(Riga(1, "A", 10m)));

            Assert.Equal(new[] { 1 }, valide.Select(s => s.Id));
        }

        [Theory, Entrambi]
        public void Each_filter_drops_a_promotion_that_fails_it(Motore m)
        {
            // Each case makes a passing promotion fail through a single change. The label is the
            // assertion message, so a failure names the filter that let the promotion through.
            var casi = new (string, Action<Promozione>)[]
            {
                ("not active", p => p.Attiva = false),
                ("not started", p => p.DataInizio = new DateTime(2026, 12, 17)),
                ("ended", p => p.DataFine = new DateTime(2026, 12, 15)),
                ("other channel", p => p.Canali = CanalePromozioneEnum.App),
                ("new customers only", p => p.NuovoCliente = true),
                ("not on Wednesdays", p => p.Mercoledi = false),
                ("closed before 11", p => p.MercolediOraFine = 10),
                ("opens after 11", p => p.MercolediOraInizio = 12),
                ("other store", p => p.Negozi = NegozioMI01.Replace("MI01", "RM01")),
                ("other loyalty cluster", p => p.ClustersFidelity.Add(new PromozioneClusterFidelity { ExtIdClusterFidelity = 7 })),
            };
            foreach (var (caso, cambia) in casi)
            {
                // A fresh Promo for each case keeps the changes from adding up, so each case tests
                // only its own filter.
                var promo = Promo(1);
                cambia(promo);
                Assert.True(GetPromozioniValide(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 10m))).Count == 0, caso);
            }
        }

        [Theory, Entrambi]
        public void Filters_keep_a_promotion_that_meets_them(Motore m)
        {
            var promo = Promo(1);
            // The in operator takes a list of codes, and the sale's store only has to be one of
            // them.
            promo.Negozi = "{\"predicates\":[{\"field\":\"Codice\",\"operator\":\"in\",\"value\":[\"RM01\",\"MI01\"]}]}";
            promo.ClustersFidelity.Add(new PromozioneClusterFidelity { ExtIdClusterFidelity = 7 });
            promo.NuovoCliente = true;
            // Both ends of the hour window are whole hours and included: 11:59 is inside 9-11.
            promo.MercolediOraInizio = 9;
            promo.MercolediOraFine = 11;
            var vendita = Vendita(new[] { Riga(1, "A", 10m) }, data: Giorno.AddMinutes(59));
            // The sale's cluster 7 matches the one on the promotion. In the other-cluster case
            // above, the sale keeps its default cluster.
            vendita.ClusterFidelityID = 7;
            vendita.NuovoCliente = true;

            Assert.Single(GetPromozioniValide(m, new List<Promozione> { promo }, vendita));
        }

        [Theory, Entrambi]
        public void A_store_filter_drops_the_promotion_when_no_store_is_given(Motore m)
        {
            var conFiltro = Promo(1);
            conFiltro.Negozi = NegozioMI01;
            var senzaFiltro = Promo(2);

            // conNegozio: false builds the sale without a store. Only the promotion with no store
            // filter survives, because a store filter with nothing to compare does not pass.
            var valide = GetPromozioniValide(m, new List<Promozione> { conFiltro, senzaFiltro }, Vendita(Riga(1, "A", 10m)), conNegozio: false);

            Assert.Equal(new[] { 2 }, valide.Select(s => s.Id));
        }
    }
}
