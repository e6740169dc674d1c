/*
 * Checks a price-type promotion against a sale and groups the sale lines it can apply to into
 * ClusterValue groups. Validate first checks the sale's total and piece-count thresholds. It then
 * drops lines already used by global clusters or by earlier Prezzi clusters with the same
 * promotion, condition and target. Next it writes a priority into the promotion's CampiUtente and
 * builds a priced VenditaRigaItem for each remaining line. These items are split into clusters,
 * either by target quantity or, when Multipli is set, by GetScontoMerceMultipli, which also
 * spreads the paid price over free-goods groups.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.PRM.Application.Comparer;
using TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    /// <summary>
    /// Stateless static class; its only state is the constant below, and results depend only on the
    /// arguments.
    /// </summary>
    public static class PrezziValidator
    {
        #region  Private Constants

        /// <summary>
        /// A target filter with an empty predicate list; a lowercased ArticoliTarget equal to it
        /// selects the PrezziTutti priority instead of PrezziLista.
        /// </summary>
        private const string TARGETSTRING = "{\"predicates\":[]}";

        #endregion

        #region Public Methods

        /// <summary>
        /// Restituisce una lista di <see cref="ClusterValue"/> per le promozioni di tipo <see cref="Prezzo"/>.
        /// </summary>
        public static List<ClusterValue> Validate(
            Prezzo prezzo, 
            VenditaContract vendita, 
            List<ClusterValue> righeGlobaliApplicate, 
            List<int> righeDaEscludere, 
            List<ArticoloSostitutivoItem> articoliSostitutivi, 
            ILoggerValidator logger,
            List<ClusterValue> clusterValutati)
        {

            // The list stays empty on every early exit, so callers see "not applicable" as an
            // empty result rather than null.
            List<ClusterValue> result = new List<ClusterValue>();
            if (vendita.Totale < prezzo.MinimoSpesa)
                return result;
            if (vendita.TotaleQta < prezzo.QtaMinimoPezzi)
                return result;

            // Quantity below is accumulated in the order of this list, so the ordering rule passed
            // here decides which lines fall inside the QtaMassimoTarget cap.
            List<VenditaRigaContract> righevalide =  ValidatorHelper.GetRigheValide(prezzo, vendita.Righe, prezzo.RegolaOrdinamento,true ,prezzo.QtaMinimoCondizione,prezzo.ArticoliCondizione,prezzo.ArticoliTarget, prezzo.ArticoliEsclusi.Select(s=>s.ArticoliEsclusi).AsEnumerable(), prezzo.EscludiNovita, righeDaEscludere, articoliSostitutivi, logger);

            List<int> numeririgausati = new List<int>();
            // Line numbers used by any globally applied cluster are collected and removed, so one
            // sale line is not counted by two clusters.
            righeGlobaliApplicate.ForEach(f => numeririgausati.AddRange(f.RigheVendita.Select(s => s.NumeroRiga)));

            righevalide = righevalide.Where(w => !numeririgausati.Contains(w.NumeroRiga)).ToList();

            //verifica se Qta minima sodisfatta con anche quelle di sconto globale applicate se lo stesso cluster
            List<ClusterValue> righeValidateSconti = righeGlobaliApplicate.Where(w => w.Cluster.PromozioneID == prezzo.PromozioneID && w.Cluster.Id == prezzo.Id && w.Cluster.Cluster == prezzo.Cluster).ToList();
            // Pieces from global clusters of this same promotion, Id and cluster kind count toward
            // the minimum target. For example, with a target of 3, an applied quantity of 1 and
            // valid lines totalling 2, the sum is 3, which is not below 3, so evaluation
            // continues.
            decimal qtaapplicata = 0;
            int countrigheapplicate = 0;
            righeValidateSconti.ForEach(f => 
            {
                qtaapplicata += f.RigheVendita.Sum(s => s.Qta);
                countrigheapplicate += f.RigheVendita.Count;
            });
            // An empty valid list always exits, even when the applied quantity alone reaches the
            // target.
            if (righevalide.Count == 0 || (righevalide.Sum(s => s.Qta) + qtaapplicata < prezzo.QtaMinimoTarget))
                return result;

            //rimozione delle righe precedenti gia associate a un cluster di tipo prezzo con gli stessi parametri
            List<ClusterValue> clusterprecedentivalutati = clusterValutati.Where(w => w.Cluster.Cluster == ClusterPromozioneEnum.Prezzi).ToList();
            if (clusterprecedentivalutati.Count > 0)
            {
                // Only earlier Prezzi clusters with the same promotion and identical condition and
                // target strings release their lines here.
                var predicati = clusterprecedentivalutati.Where(w =>
                                                       w.Cluster.PromozioneID.Equals(prezzo.PromozioneID) &&
                                                       string.Equals((w.Cluster as Prezzo).ArticoliCondizione, prezzo.ArticoliCondizione) &&
                                                       (w.Cluster as Prezzo).ArticoliTarget.Equals(prezzo.ArticoliTarget) &&
                                                       (w.Cluster as Prezzo).QtaMinimoCondizione >= 0 &&
                                                       prezzo.QtaMinimoCondizione >= 0 &&
                                                       (w.Cluster as Prezzo).QtaMassimoTarget >= 0 &&
                                                       prezzo.QtaMassimoTarget >= 0).ToList();
                if (predicati.Count > 0)
                {
                    VenditaRigaContractComparer comparer = new VenditaRigaContractComparer();
                    foreach(ClusterValue cv in predicati)                    
                    {
                        // VenditaRigaContractComparer decides equality, so lines are matched by
                        // that comparer rather than by reference.
                        righevalide = righevalide.Except(cv.RigheVendita.Select(s => s.RigaContract),comparer).ToList();
                    }
                }
            }

            // Starting from the applied quantity makes the QtaMassimoTarget cap include pieces
            // already used by global clusters.
            decimal qta = qtaapplicata;
            List<VenditaRigaItem> righetemp = new List<VenditaRigaItem>();
            List<VenditaRigaItem> righepotenziali = new List<VenditaRigaItem>();
            // This writes into the shared promotion object, so the priority is visible to whoever
            // holds prezzo after the call.
            if (prezzo.PrezzoRighe.Count > 0)
                prezzo.CampiUtente["PRIORITA"] = Convert.ToInt16(Priorita.PrezziDettaglio);
            else
            {
                if (!prezzo.ArticoliTarget.ToLower().Equals(TARGETSTRING))
                    prezzo.CampiUtente["PRIORITA"] = Convert.ToInt16(Priorita.PrezziLista);
                else
                    prezzo.CampiUtente["PRIORITA"] = Convert.ToInt16(Priorita.PrezziTutti);
            }


            // Once set, the flag stays true for all later lines. For example, with a cap of 2 and
            // three lines of quantity 1, the third line brings qta to 3 and goes to
            // righepotenziali instead of righetemp.
            bool rigapesopotenziale = false;
            foreach (VenditaRigaContract riga in righevalide)
            {
                qta = qta + riga.Qta;
                if (prezzo.Multipli <= 0 && prezzo.QtaMassimoTarget > 0 && qta > prezzo.QtaMassimoTarget)
                {
                    if (prezzo.ScontoMerce == false)
                        rigapesopotenziale = true;
                    else
                        break;
                }

                // Takes the first detail price whose ExtCodiceArticolo matches the line's article,
                // or null when none matches.
                PrezzoRiga prezzoriga = prezzo.PrezzoRighe.Where(w => w.ExtCodiceArticolo.Equals(riga.CodiceArticolo)).FirstOrDefault();
                VenditaRigaItem venditaitem = new VenditaRigaItem();
                venditaitem.TotaleIniziale = riga.Totale;
                venditaitem.NumeroRiga = riga.NumeroRiga;
                venditaitem.CodiceArticolo = riga.CodiceArticolo;
                venditaitem.Qta = riga.Qta;
                venditaitem.PrezzoUnitario = riga.PrezzoUnitario;
                venditaitem.RigaContract = riga;

                if (prezzo.ScontoMerce)
                {
                    //effettuare lo sconto sul più piccolo articolo in quantità pari alla qta minima di target  
                    if (!(prezzo.Multipli > 0))
                    {
                        // The stop counts collected lines, not pieces. Each line taken before the
                        // limit is discounted by its whole initial total.
                        if (righetemp.Count == prezzo.QtaScontoMerce)
                        {
                            break;
                        }
                        venditaitem.ScontoValore = venditaitem.TotaleIniziale;
                        venditaitem.ScontoMerce = true;
                    }
                    // quantO RESTA IN Omaggio è in funzione del costo unitario 
                    decimal percentualesconto = riga.Sconto;

                    ValidatorHelper.SetImportoRiga(ref venditaitem, percentualesconto, riga.Totale);
                    righetemp.Add(venditaitem);
                }
                else
                {
                    venditaitem.ScontoPercentuale = 0;
                    // A positive detail price wins; otherwise the promotion-wide price is used.
                    venditaitem.PrezzoUnitario = (prezzoriga != null && prezzoriga.PrezzoVendita > 0) ? prezzoriga.PrezzoVendita : prezzo.PrezzoVendita;

                    ValidatorHelper.SetImportoRiga(ref venditaitem, venditaitem.ScontoPercentuale.Value, riga.Totale);
                    // A line is kept only if its PesoRiga is positive and the sale total minus
                    // that weight still meets MinimoSpesa.
                    if (venditaitem.PesoRiga > 0 && vendita.Totale - venditaitem.PesoRiga >= prezzo.MinimoSpesa)
                    {
                        if (rigapesopotenziale)
                            righepotenziali.Add(venditaitem);
                        else
                            righetemp.Add(venditaitem);
                    }
                    else
                    {
                        // A rejected line's pieces are taken back out of qta, so they do not count
                        // toward the cap.
                        qta -= riga.Qta;
                    }

                }
            }
            if (righetemp.Count() > 0)
            {
                if (prezzo.Multipli > 0)
                {
                    // countrigheapplicate is passed as the number of already applied units when
                    // grouping by multiples.
                    result.AddRange(GetScontoMerceMultipli(prezzo, righetemp, countrigheapplicate, righevalide));
                }
                else
                {
                    // A target of zero is treated as one. A new cluster opens once the quantity
                    // of the current one reaches the target, and its count starts again.
                    decimal qtatarget = prezzo.QtaMinimoTarget == 0 ? 1 : prezzo.QtaMinimoTarget;
                    decimal qtatemp = 0;
                    ClusterValue item = new ClusterValue();
                    item.Cluster = prezzo;
                    result.Add(item);
                    foreach (VenditaRigaItem rigatemp in righetemp)
                    {
                        // For example, with a target of 2 and item quantities 1, 1, 3, 1, the
                        // clusters are {1,1}, {3} and {1}. The last cluster can fall short of the
                        // target.
                        if (qtatemp >= qtatarget)
                        {
                            item = new ClusterValue();
                            item.Cluster = prezzo;
                            result.Add(item);
                            qtatemp = 0;
                        }
                        item.RigheVendita.Add(rigatemp);
                        qtatemp += rigatemp.Qta;
                    }
                }
            }
            foreach (ClusterValue cluster in result)
            {
                // Peso is the sum of PesoRiga over the cluster's lines.
                cluster.Peso = cluster.RigheVendita.Sum(s => s.PesoRiga);
                // caso in cui la qta minima totale è soddisfatta con più qyantità della stessa riga o di righe con lo stesso peso
                // in tal caso si valutano insiemi di righe potenzialmmente utili per applicare sconti
                // in cluster differenti
                if (righepotenziali.Count > 0)
                {
                    // Every result cluster gets its own wrappers, but the same VenditaRigaItem
                    // objects are shared across all of them.
                    foreach (VenditaRigaItem venditaitem in righepotenziali)
                    {
                        ClusterValue cv = new ClusterValue();
                        cv.Cluster = prezzo;
                        cv.RigheVendita.Add(venditaitem);
                        cv.Peso = cv.RigheVendita.Sum(s => s.PesoRiga);
                        cluster.ClusterPotenziali.Add(cv);
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Splits righetemp into groups of Multipli lines within the applicability limit, then, for
        /// free-goods promotions, sets a common unit price in each group.
        /// </summary>
        private static List<ClusterValue> GetScontoMerceMultipli(
            Prezzo prezzo, 
            List<VenditaRigaItem> righetemp,
            int qtaApplicate,
            List<VenditaRigaContract> righeValide)
        {

            List<ClusterValue> result = new List<ClusterValue>();
            ClusterValue item = null;
            // The division is integer. For example, a limit of 3 with 4 applied units and Multipli
            // 2 gives 3 - 2 = 1. Because righetemp is indexed by x, the final count must not
            // exceed righetemp.Count.
            int qta = ValidatorHelper.GetMassimoRigheValutabili(righetemp.Count(), prezzo.Multipli, prezzo.LimiteMaxApplicabilita - (qtaApplicate / prezzo.Multipli));
            qta -= qtaApplicate;
            for (int x = 0; x < qta; x++)
            {
                // A new group starts at every Multipli-th index. For example, Multipli 3 with 7
                // lines gives groups of indices 0–2, 3–5 and 6.
                if (x == 0 || x % prezzo.Multipli == 0)
                {
                    item = new ClusterValue();
                    item.Cluster = prezzo;
                    result.Add(item);
                }
                item.RigheVendita.Add(righetemp[x]);
            }

            if (prezzo.ScontoMerce)
            {
                int numerocluster = result.Count;
                for (int x = 0; x < numerocluster; x++)
                {
                    ClusterValue clustervalue = result[x];
                    decimal scontolivello = 0;
                    decimal totaledariga = 0;
                    // The first QtaScontoMerce lines of each group are the free ones, and their
                    // initial totals make up scontolivello.
                    int qtamerce = prezzo.QtaScontoMerce;
                    for (int j = 0; j < clustervalue.RigheVendita.Count; j++)
                    {
                        VenditaRigaItem ritem = clustervalue.RigheVendita[j];
                        totaledariga += ritem.TotaleIniziale;
                        if(j < qtamerce)
                            scontolivello += ritem.TotaleIniziale;
                    }
                    // The paid amount is spread evenly over Multipli pieces. For example, with
                    // three lines at 10 each, Multipli 3 and QtaScontoMerce 1, the result is (30 −
                    // 10) / 3 = 6.67.
                    decimal totalemolt = Math.Round((totaledariga - scontolivello) / prezzo.Multipli, 2);
                    for (int k = 0; k < clustervalue.RigheVendita.Count; k++)
                    {
                        VenditaRigaItem ritem = clustervalue.RigheVendita[k];
                        // Every line in the group gets the same unit price and a 1-based group
                        // number.
                        ritem.PrezzoUnitario = totalemolt;
                        ritem.ScontoPercentuale = 0;
                        ritem.Gruppo = x + 1;
                        ValidatorHelper.SetImportoRiga(ref ritem, ritem.ScontoPercentuale.GetValueOrDefault(), ritem.TotaleIniziale);
                    }

                    //approssimazione conscio dell'esigenza di avere il costo residuo dei pezzi omaggio non troppo esiguo
                    //in tal caso la differenza rimossa dal differenziale viene aggiunta ad un articolo sempre a costo intero
                    //quindi viene applicato il prezzo calcolato all'inizio su  n pezzi dove n * multiplo è il numero di pezzi 
                    //a costo intero + il totale dei pezzi a sconto in omaggio


                    decimal totaletemp = totalemolt * prezzo.Multipli;
                    // This recovers the rounding residue. In the example, 20 − 6.67 × 3 = −0.01,
                    // so the first line's unit price becomes 6.66 and its amounts are recomputed.
                    decimal differenzaarmon = totaledariga - scontolivello - totaletemp;
                    if (differenzaarmon != 0)
                    {
                        VenditaRigaItem ritem = clustervalue.RigheVendita[0];
                        ritem.PrezzoUnitario = ritem.PrezzoUnitario + differenzaarmon;
                        ValidatorHelper.SetImportoRiga(ref ritem, 0, ritem.TotaleIniziale);
                    }
                }
            }

            // When ScontoMerce is off, the groups are returned with the line prices set by
            // Validate.
            return result;
        }

        #endregion
    }
}
