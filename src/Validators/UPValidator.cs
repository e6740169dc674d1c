/*
 * Finds the sale rows that an ultra-personalised price offer can reprice and returns one weighted
 * ClusterValue per row. Candidates come from ValidatorHelper.GetRigheValide with no condition
 * quantity and no excluded articles. Rows already used by any cluster in righeGlobaliApplicate are
 * dropped. The quantity this same offer (same PromozioneID, Id and Cluster) already earned counts
 * toward both its minimum and its maximum target. Each remaining row is repriced at the
 * PrezzoVendita of its article's UPRighe entry and kept only if that gives a positive weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterUltraPersonalizzata;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public static class UPValidator
    {
        /// <summary>
        /// Metodo per eseguire la validazione complessiva di un prezzo ultrapersonalizzato.
        /// </summary>
        /// <param name="prezzo">Oggetto di tipo UltraPersonalizzata.</param>
        /// <param name="vendita">Oggetto di tipo VenditaContract.</param>
        /// <param name="righeGlobaliApplicate">Righe applicate nell'invocazione corrente.</param>
        /// <param name="righeDaEscludere">Righe da escludere in caso di sconto su totale.</param>
        public static List<ClusterValue> Validate(UltraPersonalizzata prezzo, VenditaContract vendita,
            List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere,
            List<ArticoloSostitutivoItem> articoliSostitutivi, ILoggerValidator logger)
        {
            List<ClusterValue> luoghi = new List<ClusterValue>();

            IEnumerable<VenditaRigaContract> righePossibiliPerQuestoSconto = ValidatorHelper.GetRigheValide(
                    prezzo,
                    vendita.Righe,
                    prezzo.RegolaOrdinamento,
                    true,
                    0.00m,
                    "",
                    prezzo.ArticoliTarget,
                    new List<string> { },
                    false,
                    righeDaEscludere,
                    articoliSostitutivi,
                    logger);

            List<int> numeririgausati = new List<int>();

            // escludo le righe che hanno dato luogo già ad un vantaggio applicato
            righeGlobaliApplicate.ForEach(f => numeririgausati.AddRange(f.RigheVendita.Select(s => s.NumeroRiga)));
            // The filter is deferred, so Count, Sum and the foreach below each re-run it against
            // numeririgausati, which is complete by then.
            righePossibiliPerQuestoSconto = righePossibiliPerQuestoSconto.Where(w => numeririgausati.Contains(w.NumeroRiga) == false);

            // estraggo le righe che hanno dato luogo a questo vantaggio nelle iterazioni precedenti
            List<ClusterValue> righeCorrenti = righeGlobaliApplicate.Where(w =>
                w.Cluster.PromozioneID == prezzo.PromozioneID &&
                w.Cluster.Id == prezzo.Id &&
                w.Cluster.Cluster == prezzo.Cluster)
            .ToList();

            // Quantity already applied by this offer; it is added to both the minimum check and
            // the running cap total.
            decimal qtaapplicata = 0m;
            int countrigheapplicate = 0;
            righeCorrenti.ForEach(f =>
            {
                qtaapplicata += f.RigheVendita.Sum(s => s.Qta);
                countrigheapplicate += f.RigheVendita.Count;
            });


            // The first minimum check uses all candidates, e.g. QtaMinimoTarget 4 with 1 piece
            // applied and candidates totalling 2 returns empty.
            if (righePossibiliPerQuestoSconto.Count() == 0 || righePossibiliPerQuestoSconto.Sum(s => s.Qta) + qtaapplicata < prezzo.QtaMinimoTarget)
                return luoghi;

            decimal qtaTot = qtaapplicata;
            List<VenditaRigaItem> righeApplicate = new List<VenditaRigaItem>();

            foreach (VenditaRigaContract riga in righePossibiliPerQuestoSconto)
            {
                UltraPersonalizzataRiga r = prezzo.UPRighe.Where(w => w.ExtCodiceArticolo.Equals(riga.CodiceArticolo)).FirstOrDefault();

                // Lines with no price row for their article are skipped before their quantity
                // counts toward the cap.
                if (r == null) continue;

                // controllo massimi
                qtaTot += riga.Qta;

                // The first row that takes the total past QtaMassimoTarget ends the loop, leaving
                // out it and all later rows; 0 means no cap.
                if (prezzo.QtaMassimoTarget > 0 && qtaTot > prezzo.QtaMassimoTarget)
                {
                    break;
                }

                VenditaRigaItem full_riga = new VenditaRigaItem();
                full_riga.TotaleIniziale = riga.Totale;
                full_riga.NumeroRiga = riga.NumeroRiga;
                full_riga.CodiceArticolo = riga.CodiceArticolo;
                full_riga.Qta = riga.Qta;
                full_riga.PrezzoUnitario = riga.PrezzoUnitario;
                full_riga.RigaContract = riga;
                full_riga.ScontoPercentuale = 0;
                // The unit price becomes the offer's PrezzoVendita for the article; with the
                // percentage at 0, SetImportoRiga works from that price and the row total.
                full_riga.PrezzoUnitario = r.PrezzoVendita;

                decimal scontoPercentuale = full_riga.ScontoPercentuale.Value;
                ValidatorHelper.SetImportoRiga(ref full_riga, scontoPercentuale, riga.Totale);

                if (full_riga.PesoRiga > 0)
                {
                    righeApplicate.Add(full_riga);
                }
                else 
                {
                    // A row without positive weight gives its quantity back, so later rows may
                    // still fit under the cap.
                    qtaTot -= riga.Qta;
                }
            }

            // metto le righe valide, in un cluster per ogni riga
            if (righeApplicate.Sum(s => s.Qta) + qtaapplicata < prezzo.QtaMinimoTarget)
                return luoghi;

            ClusterValue luogo = null;

            // One cluster per kept row, whose Peso is that row's PesoRiga.
            foreach (VenditaRigaItem riga in righeApplicate)
            {
                luogo = new ClusterValue();
                luogo.Cluster = prezzo;
                luoghi.Add(luogo);
                luogo.RigheVendita.Add(riga);
            }

            foreach (var item in luoghi)
            {
                item.Peso = item.RigheVendita.Sum(s => s.PesoRiga);
            }
            return luoghi;
        }
    }
}
