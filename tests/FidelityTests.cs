/*
 * Checks loyalty-point results from ValidateFidelity for the document-level Fidelity cluster and
 * the per-line FidelityProdotto cluster. PromoFidelity puts either or both clusters into promotion
 * 1, and each result is told apart by its Cluster value. The tests trace how the counted spend is
 * built, which lines it leaves out, and the minimums, steps and quantity caps that give no points.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterFidelity;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class FidelityTests
    {
        /// <summary>
        /// Fidelity gets id 1 and the product cluster id 2. The product cluster targets article A
        /// unless told otherwise.
        /// </summary>
        private static Promozione PromoFidelity(Fidelity fidelity = null, FidelityProdotto prodotto = null)
        {
            var promo = Promo(1);
            if (fidelity != null)
            {
                fidelity.Id = 1;
                fidelity.PromozioneID = 1;
                promo.Fidelity.Add(fidelity);
            }
            if (prodotto != null)
            {
                prodotto.Id = 2;
                prodotto.PromozioneID = 1;
                prodotto.ArticoliTarget ??= Codici("A");
                promo.FidelityProdotti.Add(prodotto);
            }
            return promo;
        }

        [Theory, Entrambi]
        public void A_sale_earns_points_per_spending_step_and_per_product_line(Motore m)
        {
            // 100 points per full 10 spent, plus 10 points per A line.
            var promo = PromoFidelity(new Fidelity { Punti = 100m, MultiploValore = 10m }, new FidelityProdotto { Punti = 10m });

            // The counted spend is 6 + 13 + 12 = 31, which is three full steps of 10.
            var punti = ValidateFidelity(m, new List<Promozione> { promo }, Vendita(Riga(1, "A", 6m), Riga(2, "B", 13m), Riga(3, "A", 6m, 2)));

            var documento = punti.Single(s => s.Cluster == ClusterPromozioneEnum.Fidelity);
            // 3 steps × 100 = 300. Points earned by steps are not flagged as being on the
            // document.
            Assert.Equal((300m, false, "P1"), (documento.Punti, documento.PuntiSuDocumento, documento.CodicePromo));
            var prodotto = punti.Single(s => s.Cluster == ClusterPromozioneEnum.FidelityProdotto);
            // Two A lines give 2 × 10 = 20; the second A line counts once although it holds 2
            // pieces.
            Assert.Equal(20m, prodotto.Punti);
            // Each product line reports its own line total: 6, and 2 × 6 = 12.
            Assert.Equal(new[] { (1, "A", 6m), (3, "A", 12m) }, prodotto.Righe.Select(s => (s.NumeroRiga, s.CodiceArticolo, s.Importo)));
        }

        [Theory, Entrambi]
        public void Points_are_flat_on_the_document_or_a_multiplier(Motore m)
        {
            var piatti = Assert.Single(ValidateFidelity(m, new List<Promozione> { PromoFidelity(new Fidelity { Punti = 50m }) }, Vendita(Riga(1, "A", 6m))));
            var moltiplicati = Assert.Single(ValidateFidelity(m, new List<Promozione> { PromoFidelity(new Fidelity { Moltiplicatore = 2m }) }, Vendita(Riga(1, "A", 6m))));

            // Without a step, flat points are flagged as on the document. A multiplier gives no
            // points of its own and no flag.
            Assert.Equal((50m, 0m, true), (piatti.Punti, piatti.Moltiplicatore, piatti.PuntiSuDocumento));
            Assert.Equal((0m, 2m, false), (moltiplicati.Punti, moltiplicati.Moltiplicatore, moltiplicati.PuntiSuDocumento));
        }

        [Theory, Entrambi]
        public void Excluded_and_new_articles_are_left_out_of_the_amount(Motore m)
        {
            // 25 of A counts; X (excluded) and N (new) do not, so two steps of 10 give 2 points.
            var fidelity = new Fidelity { Punti = 1m, MultiploValore = 10m, EscludiNovita = true };
            fidelity.ArticoliEsclusi.Add(new FidelityArticoliEsclusi { ArticoliEsclusi = Codici("X") });

            var punti = ValidateFidelity(m, new List<Promozione> { PromoFidelity(fidelity) }, Vendita(Riga(1, "A", 25m), Riga(2, "X", 20m), Riga(3, "N", 30m, novita: true)));

            Assert.Equal(2m, Assert.Single(punti).Punti);
        }

        [Theory, Entrambi]
        public void No_points_below_the_minimum_spend_or_a_full_step(Motore m)
        {
            // The spend of 25 is below the minimum of 30 for both clusters, so neither returns a
            // result.
            var sottoMinimo = ValidateFidelity(m, new List<Promozione> { PromoFidelity(new Fidelity { Punti = 50m, MinimoSpesa = 30m }, new FidelityProdotto { Punti = 10m, MinimoSpesa = 30m }) },
                Vendita(Riga(1, "A", 25m)));
            // 25 does not fill one step of 30.
            var sottoPasso = ValidateFidelity(m, new List<Promozione> { PromoFidelity(new Fidelity { Punti = 50m, MultiploValore = 30m }) }, Vendita(Riga(1, "A", 25m)));

            Assert.Empty(sottoMinimo);
            Assert.Empty(sottoPasso);
        }

        [Theory, Entrambi]
        public void Product_points_stop_at_the_maximum_quantity_and_need_the_minimum(Motore m)
        {
            var tre = new[] { Riga(1, "A", 5m), Riga(2, "A", 5m), Riga(3, "A", 5m) };

            // Three A lines of one piece each, against a cap of 2 pieces.
            var conMassimo = ValidateFidelity(m, new List<Promozione> { PromoFidelity(prodotto: new FidelityProdotto { Punti = 10m, QtaMassimoTarget = 2 }) }, Vendita(tre));
            var sottoMinimo = ValidateFidelity(m, new List<Promozione> { PromoFidelity(prodotto: new FidelityProdotto { Punti = 10m, QtaMinimoTarget = 4 }) }, Vendita(tre));

            var punti = Assert.Single(conMassimo);
            // The cap keeps two lines, worth 2 × 10 points.
            Assert.Equal((20m, 2), (punti.Punti, punti.Righe.Count));
            // Three pieces do not reach the minimum of 4.
            Assert.Empty(sottoMinimo);
        }
    }
}
