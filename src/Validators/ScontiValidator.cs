/*
 * Decides which sale rows a discount can apply to and groups them into weighted ClusterValue
 * results. Validate first rejects the sale on minimum spend, minimum pieces, or a fixed discount
 * larger than the total. It then takes candidate rows from ValidatorHelper.GetRigheValide and
 * drops any row already used by a cluster in righeGlobaliApplicate. Quantity, value and row count
 * already earned by this same discount (same PromozioneID, Id and Cluster) seed the running
 * totals, so repeated calls continue where earlier ones stopped. Rows are then priced one by one,
 * capped by quantity and amount, and grouped singly or in packages of Multipli, with over-cap rows
 * kept as upselling candidates.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public static class ScontiValidator
    {
        /// <summary>
        /// JSON of a target filter with an empty predicate list; an ArticoliTarget equal to it,
        /// ignoring case, gives priority 3.
        /// </summary>
        private const string TARGETSTRING = "{\"predicates\":[]}";

        /// <summary>
        /// Metodo per eseguire la validazione complessiva di uno sconto.
        /// </summary>
        /// <param name="sconto">Oggetto di tipo Sconto.</param>
        /// <param name="vendita">Oggetto di tipo VenditaContract.</param>
        /// <param name="righeGlobaliApplicate">Righe applicate nell'invocazione corrente.</param>
        /// <param name="righeDaEscludere">Righe da escludere in caso di sconto su totale.</param>
        public static List<ClusterValue> Validate(Sconto sconto, VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate,
            List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, ILoggerValidator logger)
        {
            // Every early exit returns this list empty, meaning the discount does not apply to
            // this sale.
            List<ClusterValue> luoghi = new List<ClusterValue>();

            if (vendita.Totale < sconto.MinimoSpesa)
                return luoghi;

            if (vendita.TotaleQta < sconto.QtaMinimoPezzi)
                return luoghi;

            // A fixed-value discount larger than the whole sale is refused, e.g. 20 off a sale
            // totalling 15 returns no clusters.
            if (sconto.ScontoValore > 0 && sconto.ScontoValore > vendita.Totale)
                return luoghi;

            // RegolaOrdinamento is passed for ordering, and the loops below walk the result in
            // sequence, so the order decides which rows get which progressive tier and which fit
            // under the caps.
            var righePossibiliPerQuestoSconto = ValidatorHelper.GetRigheValide(
                    sconto,
                    vendita.Righe,
                    sconto.RegolaOrdinamento,
                    false,
                    sconto.QtaMinimoCondizione,
                    sconto.ArticoliCondizione,
                    sconto.ArticoliTarget,
                    sconto.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(),
                    sconto.EscludiNovita,
                    righeDaEscludere,
                    articoliSostitutivi,
                    logger);

            List<int> numeririgausati = new List<int>();

            // escludo le righe che hanno dato luogo già ad un vantaggio applicato
            righeGlobaliApplicate.ForEach(f => numeririgausati.AddRange(f.RigheVendita.Select(s => s.NumeroRiga)));
            // Drops every row already claimed by an earlier cluster of any discount, so a sale row
            // used elsewhere is not offered again.
            righePossibiliPerQuestoSconto = righePossibiliPerQuestoSconto.Where(w => numeririgausati.Contains(w.NumeroRiga) == false).ToList();

            // estraggo le righe che hanno dato luogo a questo vantaggio nelle iterazioni precedenti
            List<ClusterValue> righeCorrenti = righeGlobaliApplicate.Where(w =>
                w.Cluster.PromozioneID == sconto.PromozioneID &&
                w.Cluster.Id == sconto.Id &&
                w.Cluster.Cluster == sconto.Cluster)
            .ToList();

            // Totals of this discount's own earlier clusters: quantity feeds the quantity checks,
            // value feeds the ImportoMassimo cap, and the row count is the starting tier index and
            // is subtracted from the package row count.
            decimal qtaapplicata = 0m;
            decimal valoreapplicato = 0m;
            int countrigheapplicate = 0;
            righeCorrenti.ForEach(f =>
            {
                qtaapplicata += f.RigheVendita.Sum(s => s.Qta);
                valoreapplicato += f.RigheVendita.Sum(s => s.Totale);
                countrigheapplicate += f.RigheVendita.Count;
            });

            // Quantity already applied counts toward QtaMinimoTarget, e.g. target 3 with 1 piece
            // applied earlier and candidates totalling 2 reaches 3, so validation goes on.
            if (righePossibiliPerQuestoSconto.Count() == 0 || righePossibiliPerQuestoSconto.Sum(s => s.Qta) + qtaapplicata < sconto.QtaMinimoTarget)
                return luoghi;

            List<VenditaRigaItem> righeApplicate = new List<VenditaRigaItem>();
            List<VenditaRigaItem> righePotenziali = new List<VenditaRigaItem>();
            ClusterValue luogo = null;
            List<VenditaRigaContract> righetmpvalidate = new List<VenditaRigaContract>();

            bool isbymappatura = false;
            // PRIORITA is written into the discount's own CampiUtente: 1 with per-article rows, 2
            // with an article target filter, 3 with the empty filter; isbymappatura is true for 2
            // and 3.
            if (sconto.ScontoRighe.Count > 0)
            {
                sconto.CampiUtente["PRIORITA"] = (short)1;
            }
            else
            {
                if (!sconto.ArticoliTarget.ToLower().Equals(TARGETSTRING))
                {
                    sconto.CampiUtente["PRIORITA"] = (short)2;
                    isbymappatura = true;
                }
                else
                {
                    sconto.CampiUtente["PRIORITA"] = (short)3;
                    isbymappatura = true;
                }
            }

            // nel caso in cui criterio sia sconto progressivo
            // ed esista un numero maggiore di righe potenziali rispetto alle righe valide da utilizzare
            // i managers richiedono che la seconda riga dello sconto progressivo venga visualizzata come upselling 
            // a titolo di esempio:
            // sconto progressivo - da +1 (100%) - da +4 (50%) articoli:
            //    intervallo   1-3    4-11    12+
            //  list      A  B  C   D  E  F   G  H  I
            //  sped    D'    E'  F'    H'    I'
            //         

            bool applicatop2 = false;

            // A discount on the total applies at most once per sale, so any earlier cluster of
            // this same discount in righeGlobaliApplicate stops it.
            if (sconto.ApplicaSuTotale)//sconto m3
            {
                // CASO DI SCONTO SU TOTALE (M3)
                if (righeGlobaliApplicate.Any(w =>
                w.Cluster.PromozioneID == sconto.PromozioneID &&
                w.Cluster.Id == sconto.Id &&
                w.Cluster.Cluster == sconto.Cluster))
                    return luoghi;

                // A fixed amount off the total gives one cluster without sale rows whose weight is
                // the amount itself.
                if (sconto.ScontoValore > 0)
                {
                    luogo = new ClusterValue();
                    luogo.Cluster = sconto;
                    luoghi.Add(luogo);

                    luogo.BestChoice = false;
                    luogo.Peso = sconto.ScontoValore;
                }
                else
                {
                    // A percentage off the total gives one cluster per candidate row; the cluster
                    // is added before the weight check, so a row with zero weight leaves an empty
                    // cluster with Peso 0.
                    foreach (VenditaRigaContract riga in righePossibiliPerQuestoSconto)
                    {
                        luogo = new ClusterValue();
                        luogo.Cluster = sconto;
                        luoghi.Add(luogo);

                        VenditaRigaItem full_riga = new VenditaRigaItem();
                        full_riga.TotaleIniziale = riga.Totale;
                        full_riga.NumeroRiga = riga.NumeroRiga;
                        full_riga.CodiceArticolo = riga.CodiceArticolo;
                        full_riga.Qta = riga.Qta;
                        // PrezzoOrigine prices from the list price, any other rule from the
                        // current unit price; the other branch makes the same choice.
                        full_riga.PrezzoUnitario = (sconto.RegolaApplicazione == RegolaApplicazioneValoreEnum.PrezzoOrigine) ? riga.PrezzoListino : riga.PrezzoUnitario;
                        full_riga.ScontoValore = 0;
                        full_riga.ScontoPercentuale = sconto.ScontoPercentuale;
                        full_riga.RigaContract = riga;
                        decimal scontoPercentuale = full_riga.ScontoPercentuale.Value;
                        // SetImportoRiga fills the row's amounts from the percentage and the row
                        // total; the PesoRiga read next is what the cluster's Peso sums.
                        ValidatorHelper.SetImportoRiga(ref full_riga, scontoPercentuale, riga.Totale);

                        if (full_riga.PesoRiga > 0)
                        {
                            luogo.RigheVendita.Add(full_riga);
                        }
                        luogo.Peso = luogo.RigheVendita.Sum(s => s.PesoRiga);
                    }
                }
            }
            else
            {
                // Running totals start from what this discount already earned, e.g. two rows
                // applied earlier make the next row use tier index 2.
                decimal importototale = valoreapplicato;
                decimal qtaTot = qtaapplicata;
                List<ScontoProgressivoRiga> progressividinamici = sconto.ScontoProgressivoRighe.OrderBy(o => o.NumeroRiga).ToList();
                int index = countrigheapplicate;

                foreach (VenditaRigaContract riga in righePossibiliPerQuestoSconto)
                {
                    // controllo massimi
                    qtaTot += riga.Qta;

                    // The quantity cap applies only without Multipli packages; qtaTot already
                    // includes this row, e.g. cap 3 with 2 pieces counted and a row of 2 gives 4,
                    // over the cap.
                    if (sconto.Multipli <= 0 && sconto.QtaMassimoTarget > 0 && qtaTot > sconto.QtaMassimoTarget)
                    {
                        // Past the cap, with descending-value ordering and no per-article rows,
                        // the row is priced as an upselling candidate for righetmpvalidate; any
                        // other case stops the loop, dropping this and all later rows.
                        if (sconto.RegolaOrdinamento == RegolaOrdinamentoArticoliEnum.ValoreDecrescente && isbymappatura)
                        {
                            ScontoRiga _riga = sconto.ScontoRighe.Where(w => w.ExtCodiceArticolo.Equals(riga.CodiceArticolo)).FirstOrDefault();
                            VenditaRigaItem full_riga = new VenditaRigaItem();
                            full_riga.TotaleIniziale = riga.Totale;
                            full_riga.Qta = riga.Qta;
                            full_riga.ScontoPercentuale = 0;
                            full_riga.PrezzoUnitario = (sconto.RegolaApplicazione == RegolaApplicazioneValoreEnum.PrezzoOrigine) ? riga.PrezzoListino : riga.PrezzoUnitario;
                            full_riga.RigaContract = riga;
                            // A positive per-article fixed value wins; the percentage falls back
                            // from the per-article value to the progressive tier at index, then to
                            // the general percentage.
                            full_riga.ScontoValore = (_riga != null && _riga.ScontoValore > 0) ? _riga.ScontoValore : sconto.ScontoValore;
                            decimal _scontoperc = (_riga != null && _riga.ScontoPercentuale > 0) ? _riga.ScontoPercentuale :
                                GetScontoProgressivo(progressividinamici, index) ?? sconto.ScontoPercentuale;

                            if (_scontoperc > 0)
                                full_riga.ScontoPercentuale = _scontoperc;

                            decimal scontoPercentuale = full_riga.ScontoPercentuale.Value;
                            ValidatorHelper.SetImportoRiga(ref full_riga, scontoPercentuale, riga.Totale);

                            // The row qualifies only with positive weight, a unit price above the
                            // fixed discount, and a sale total that still meets MinimoSpesa after
                            // removing this row's weight.
                            if (full_riga.PesoRiga > 0 &&
                                full_riga.PrezzoUnitario - full_riga.ScontoValore > 0 &&
                                vendita.Totale - full_riga.PesoRiga >= sconto.MinimoSpesa
                            )
                            {
                                righetmpvalidate.Add(riga);
                                // With no progressive tiers, the first qualifying over-cap row
                                // sends every later accepted row, this one included, to
                                // righePotenziali instead of righeApplicate.
                                if (progressividinamici.Count == 0)
                                    applicatop2 = true;
                            }
                        }
                        else
                            break;
                    }

                    /*////// LOGICA CLASSICA BY ARTICOLO ///////*/
                    ScontoRiga r = sconto.ScontoRighe.Where(w => w.ExtCodiceArticolo.Equals(riga.CodiceArticolo)).FirstOrDefault();
                    // Every row that did not break out, an over-cap candidate included, is priced
                    // again here with the same fallback order as above.
                    VenditaRigaItem full_riga2 = new VenditaRigaItem();
                    full_riga2.TotaleIniziale = riga.Totale;
                    full_riga2.NumeroRiga = riga.NumeroRiga;
                    full_riga2.CodiceArticolo = riga.CodiceArticolo;
                    full_riga2.Qta = riga.Qta;
                    full_riga2.ScontoPercentuale = 0;
                    full_riga2.PrezzoUnitario = (sconto.RegolaApplicazione == RegolaApplicazioneValoreEnum.PrezzoOrigine) ? riga.PrezzoListino : riga.PrezzoUnitario;
                    full_riga2.RigaContract = riga;
                    full_riga2.ScontoValore = (r != null && r.ScontoValore > 0) ? r.ScontoValore : sconto.ScontoValore;
                    decimal scontoPercentuale_2 = (r != null && r.ScontoPercentuale > 0) ? r.ScontoPercentuale :
                        GetScontoProgressivo(progressividinamici, index) ?? sconto.ScontoPercentuale;

                    if (scontoPercentuale_2 > 0)
                        full_riga2.ScontoPercentuale = scontoPercentuale_2;

                    ValidatorHelper.SetImportoRiga(ref full_riga2, full_riga2.ScontoPercentuale.Value, riga.Totale);

                    // Adds the row's Totale after SetImportoRiga to the value this discount
                    // already carries, so ImportoMassimo limits all its clusters together; the
                    // first row pushing past it ends the loop unkept.
                    importototale += full_riga2.Totale;

                    // controllo massimi
                    if (sconto.ImportoMassimo > 0 && importototale > sconto.ImportoMassimo)
                    {
                        // importo massimo raggiunto da tutte le righe
                        break;
                    }

                    // alla fine tengo buone solo le righe con sconto maggiore di zero e con totale al netto dello sconto maggiore di zero
                    if (full_riga2.PesoRiga > 0 &&
                        full_riga2.PrezzoUnitario - full_riga2.ScontoValore > 0 && 
                        vendita.Totale - full_riga2.PesoRiga >= sconto.MinimoSpesa
                    )
                    {
                        // Only accepted rows advance the progressive index, so a rejected row does
                        // not use up a tier.
                        index++;

                        if (applicatop2)
                        {
                            righePotenziali.Add(full_riga2);
                        }
                        else
                        {
                            righeApplicate.Add(full_riga2);

                            // The tier index restarts after each full package, e.g. Multipli 2
                            // with nothing applied earlier gives tiers 0, 1, 0, 1 to four accepted
                            // rows.
                            if (sconto.Multipli > 0 && righeApplicate.Count % sconto.Multipli == 0)
                            {
                                // ho completato il pacchetto di righe da aggregare
                                // se entro qui dentro, si resetta l'indice di ricerca dello sconto progressivo
                                index = 0;
                            }

                        }
                    }
                    else
                    {
                        // A rejected row is taken back out of both running totals, so later rows
                        // are judged only against accepted ones.
                        importototale -= full_riga2.Totale;
                        qtaTot -= riga.Qta;
                    }
                }
                ////// ===================== PRIMA RIGA/E APPLICATA/E ==================== ///////

                if (righeApplicate.Count() > 0)
                {
                    //do gli sconti ad ogni singola riga, fino a quando ho righe con sconto 
                    if (sconto.Multipli > 0)
                    {
                        // n is the row count ValidatorHelper allows for Multipli and
                        // LimiteMaxApplicabilita, less rows this discount already applied; a
                        // cluster opens at each multiple of Multipli, e.g. Multipli 2 and n 5 give
                        // rows {0,1}, {2,3}, {4}.
                        int n = ValidatorHelper.GetMassimoRigheValutabili(righeApplicate.Count(), sconto.Multipli, sconto.LimiteMaxApplicabilita);
                        n -= countrigheapplicate;
                        for (int i = 0; i < n; i++)
                        {
                            if (i == 0 || i % sconto.Multipli == 0)
                            {
                                luogo = new ClusterValue();
                                luogo.Cluster = sconto;
                                luoghi.Add(luogo);
                            }
                            luogo.RigheVendita.Add(righeApplicate[i]);
                        }
                    }
                    else
                    {
                        foreach (VenditaRigaItem riga in righeApplicate)
                        {
                            luogo = new ClusterValue();
                            luogo.Cluster = sconto;
                            luogo.RigheVendita.Add(riga);
                            luoghi.Add(luogo);
                        }
                    }
                }

                foreach (var item in luoghi)
                {
                    item.Peso = item.RigheVendita.Sum(s => s.PesoRiga);

                    // INIZIO - newsconto per progressivo dinamico a +1/ +3
                    // provvedo ad aggiungere le righe valide per l'upselling dello sconto progressivo
                    // se le righe potenziali esistono... 

                    if (righetmpvalidate.Count > 0 && righePotenziali.Count > 0)
                    {
                        // Candidates are attached only when over-cap rows were found and rows went
                        // to righePotenziali; each result cluster gets its own one-row
                        // ClusterValue per candidate, sharing the same VenditaRigaItem.
                        foreach (VenditaRigaItem item_potenziale in righePotenziali)
                        {

                            // almeno una riga potenziale per l'upselling
                            luogo = new ClusterValue();
                            luogo.Cluster = sconto;
                            luogo.RigheVendita.Add(item_potenziale);
                            luogo.Peso = luogo.RigheVendita.Sum(s => s.PesoRiga);

                            item.ClusterPotenziali.Add(luogo);

                        }
                    }
                }

                // valorizzo le righe in un cluster che è locale per questo contesto
                if (luoghi.Count > 0 && righetmpvalidate.Count > 0)
                {
                    // The over-cap candidate sale rows are stored once, on the first cluster only.
                    luoghi[0].RighePotenziali = righetmpvalidate;
                }

            }

            return luoghi;
        }
        /// <summary>
        /// Returns the tier at indice, the last tier for any higher index, or null with no tiers so
        /// the caller uses the general percentage; e.g. tiers 100, 50 with indice 3 give 50.
        /// </summary>
        private static decimal? GetScontoProgressivo(List<ScontoProgressivoRiga> sconti, int indice)
        {
            if (sconti.Count > 0)
            {
                if (indice < sconti.Count)
                    return sconti[indice].ScontoPercentuale;
                else
                    return sconti[sconti.Count - 1].ScontoPercentuale;
            }
            else
                return null;
        }
    }
}
