/*
 * Checks gift results from ValidateOmaggi and the gift part of Validate. PromoOmaggio wraps one
 * Omaggio cluster into a promotion whose gift target defaults to the code G plus its id, so P1
 * gives G1. The tests trace what each gift result carries, when a sale earns no gift, and how
 * multiples and the applicability limit set the quantity.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi;
using Xunit;
using static TelnoVex.R1Engine.PRM.Application.Tests.Dati;

namespace TelnoVex.R1Engine.PRM.Application.Tests
{
    public class OmaggiTests
    {
        private static Promozione PromoOmaggio(int id, Omaggio omaggio)
        {
            var promo = Promo(id);
            omaggio.Id = 1;
            omaggio.PromozioneID = id;
            omaggio.ArticoliTarget ??= Codici("G" + id);
            promo.Omaggi.Add(omaggio);
            return promo;
        }

        [Theory, Entrambi]
        public void Each_gift_carries_its_own_promotion_and_quantity(Motore m)
        {
            // P1 has a contribution article and amount and excludes other gifts; P2 sets none of
            // these.
            var p1 = PromoOmaggio(1, new Omaggio { QtaOmaggio = 1, ExtCodiceArticoloContributo = "CTR", Contributo = 1.5m, NoAltriOmaggi = true });
            var p2 = PromoOmaggio(2, new Omaggio { QtaOmaggio = 2 });

            var omaggi = ValidateOmaggi(m, new List<Promozione> { p1, p2 }, Vendita(Riga(1, "A", 30m)));

            // Unset contribution fields come back as null and 0. Each result keeps its own
            // promotion's quantity and target text.
            Assert.Equal(new[] { ("P1", 1m, Codici("G1"), "CTR", 1.5m, true), ("P2", 2m, Codici("G2"), (string)null, 0m, false) },
                omaggi.OrderBy(o => o.CodicePromo).Select(s => (s.CodicePromo, s.Qta, s.ArticoliTarget, s.ArticoloContributo, s.Contributo, s.NoAltriOmaggi)));
            // As with vouchers, each gift cluster is expected to receive its promotion's code.
            Assert.Equal(new[] { "P1", "P2" }, new[] { p1, p2 }.Select(s => s.Omaggi.Single().CodicePromozione));
        }

        [Theory, Entrambi]
        public void A_gift_needs_a_spend_above_its_minimum_and_a_payment_line(Motore m)
        {
            // A spend of exactly 30 against a minimum of 30 gives no gift, so the spend must
            // exceed the minimum.
            var alMinimo = ValidateOmaggi(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 1, MinimoSpesa = 30m }) }, Vendita(Riga(1, "A", 30m)));
            // Without the payment line, no gift is given.
            var nonPagata = ValidateOmaggi(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 1 }) }, Vendita(new[] { Riga(1, "A", 30m) }, pagata: false));

            Assert.Empty(alMinimo);
            Assert.Empty(nonPagata);
        }

        [Theory, Entrambi]
        public void A_gift_is_given_once_per_full_multiple_of_condition_lines_up_to_its_limit(Motore m)
        {
            // Five goods lines, A1 to A5, at 10 each; none of them is a gift article.
            var cinqueRighe = Enumerable.Range(1, 5).Select(i => Riga(i, "A" + i, 10m)).ToArray();

            var senzaLimite = ValidateOmaggi(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 3, Multipli = 2 }) }, Vendita(cinqueRighe));
            var conLimite = ValidateOmaggi(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 3, Multipli = 2, LimiteMaxApplicabilita = 1 }) }, Vendita(cinqueRighe));

            // Five lines hold two full multiples of 2, and 2 × 3 = 6 pieces.
            Assert.Equal(6m, Assert.Single(senzaLimite).Qta);
            // A limit of 1 applies the gift once, for 3 pieces.
            Assert.Equal(3m, Assert.Single(conLimite).Qta);
        }

        [Theory, Entrambi]
        public void Validate_gives_a_gift_only_when_the_sale_holds_its_gift_line(Motore m)
        {
            // G1 is typed as a gift line, so Vendita leaves it out of Totale, which stays 30.
            var conOmaggio = Validate(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 1 }) },
                Vendita(Riga(1, "A", 30m), Riga(2, "G1", 5m, tipo: TipoRigaVenditaEnum.MERCE_OMAGGIO)));
            var senzaOmaggio = Validate(m, new List<Promozione> { PromoOmaggio(1, new Omaggio { QtaOmaggio = 1 }) }, Vendita(Riga(1, "A", 30m)));

            var omaggio = Assert.Single(conOmaggio.Omaggi);
            Assert.Equal(("P1", 1m), (omaggio.CodicePromo, omaggio.Qta));
            // The gift line produces no line result of its own.
            Assert.Empty(conOmaggio.Righe);
            // Without the G1 gift line, Validate returns no gift.
            Assert.Empty(senzaOmaggio.Omaggi);
        }
    }
}
