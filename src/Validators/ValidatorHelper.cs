/*
 * Supports promotion validation with four jobs: pricing a sale line after a percentage discount,
 * choosing which sale lines a promotion cluster may act on, capping how many lines can be counted,
 * and working out the sale totals left outside the clusters. GetRigheValide builds each article
 * filter either from a precompiled expression stored in the cluster's CampiUtente or from a JSON
 * FilterContract turned into a predicate by FilterHelper. Its filter steps return an empty list
 * when they fail or when no article qualifies, and the error is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TelnoVex.R1Engine.Common;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Common.Utils;
using TelnoVex.R1Engine.DSP.Contracts;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities;
using TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    internal static class ValidatorHelper
    {
        /// <summary>
        /// The item is passed by ref so that the new Totale and PesoRiga reach the caller's
        /// variable even if VenditaRigaItem is a value type. Example: PrezzoUnitario 10, Qta 3,
        /// sconto 10 gives 30, then 27.00; with totaleRigaVendita 30 and no ScontoValore, PesoRiga
        /// is 3.
        /// </summary>
        public static void SetImportoRiga(ref VenditaRigaItem item, decimal sconto, decimal totaleRigaVendita)
        {
            item.Totale = item.PrezzoUnitario * item.Qta;
            item.Totale = ApplicaSconti(item.Totale, [sconto]);
            // Rounds to cents with halves going away from zero, so 2.345 becomes 2.35.
            item.Totale = Math.Round(item.Totale, 2, MidpointRounding.AwayFromZero);
            item.PesoRiga = totaleRigaVendita - item.Totale + (item.ScontoValore ?? 0);
        }

        /// <summary>
        /// Applies the discounts in sequence, each to the amount left by the previous one, not as a
        /// sum. Example: 100 with [10, 20] gives 90, then 72 (not 70). Discounts of zero or less
        /// are skipped, and an empty array returns the amount unchanged.
        /// </summary>
        public static decimal ApplicaSconti(decimal importo, decimal[] sconti)
        {
            decimal totaleRigaArticolo = importo;
            foreach (decimal sconto in sconti)
            {
                if (sconto > 0)
                    totaleRigaArticolo -= totaleRigaArticolo * (sconto / 100);
            }
            return totaleRigaArticolo;
        }

        /// <summary>
        /// Works in stages: it picks lines by type, then narrows the target articles with the
        /// target filter, checks the condition filter, removes excluded and optionally new
        /// articles, orders the lines, and finally drops substitute lines of other promotions and
        /// lines in righeDaEscludere. An exception at any stage yields an empty list.
        /// </summary>
        public static List<VenditaRigaContract> GetRigheValide(ClusterEntityBase cluster, IEnumerable<VenditaRigaContract> righe,
                                                            RegolaOrdinamentoArticoliEnum? regolaOrdinamento,
                                                            bool ordinaPrezzoVendita,
                                                            decimal qtaMinimoCondizione,
                                                            string articoliCondizione,
                                                            string articoliTarget,
                                                            IEnumerable<string> articoliEsclusi,
                                                            bool escludiNovita,
                                                            List<int> righeDaEscludere,
                                                            List<ArticoloSostitutivoItem> articoliSostitutivi,
                                                            ILoggerValidator logger)
        {
            List<VenditaRigaContract> righevalide;
            List<VenditaRigaContract> righefiltrate;
            try
            {
                // Gift clusters draw their candidates only from MERCE_OMAGGIO lines; every other
                // cluster draws from MERCE lines.
                if (cluster is Omaggio)
                    righevalide = righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.MERCE_OMAGGIO)).ToList();
                else
                    righevalide = righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.MERCE)).ToList();

                IQueryable<ArticoloContract> articolitarget = null;
                // Condition articles always come from MERCE lines, whatever the cluster type, so a
                // gift cluster's condition is tested against the purchased goods.
                IQueryable<ArticoloContract> articolicondizione = righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.MERCE)).Select(s => s.Articolo).AsQueryable();
                articolitarget = righevalide.Select(s => s.Articolo).AsQueryable();
                //recupero articoli target
                try
                {
                    if (!string.IsNullOrEmpty(articoliTarget))
                    {
                        // A precompiled expression in CampiUtente takes precedence over the JSON
                        // text. If the stored value is not an Expression<Func<ArticoloContract,
                        // bool>>, the cast throws and the catch below returns an empty list.
                        if (cluster.CampiUtente.ContainsKey("ARTICOLITARGET"))
                        {
                            articolitarget = articolitarget.Where((Expression<Func<ArticoloContract, bool>>)(cluster.CampiUtente["ARTICOLITARGET"]));
                        }
                        else
                        {
                            FilterContract filters = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(articoliTarget);
                            Expression<Func<ArticoloContract, bool>> condarticolo = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filters);
                            articolitarget = articolitarget.Where(condarticolo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errore = $"Errore durante la validazione degli articoli target per il cluster {cluster.ToString()} della promozione {cluster.PromozioneID}:" + ex.Message;
                    logger?.Error(errore);
                    logger?.Error(ex.StackTrace);
                    return [];
                }

                // && binds tighter than ||, so this reads as null, or (no target articles and no
                // substitutes). An empty target therefore still goes on when substitute articles
                // exist.
                if (articolitarget == null || articolitarget.Count() == 0 && articoliSostitutivi.Count == 0)
                    return [];

                //recupero articoli condizione
                try
                {
                    if (!string.IsNullOrEmpty(articoliCondizione))
                    {
                        if (cluster.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                        {
                            Expression<Func<ArticoloContract, bool>> condizione = (Expression<Func<ArticoloContract, bool>>)(cluster.CampiUtente["ARTICOLICONDIZIONE"]);
                            // Counts matching condition lines, not their quantities. For example,
                            // with qtaMinimoCondizione 3 and two matching lines, the result is
                            // empty. The == 0 test demands at least one match even when the
                            // minimum is 0.
                            int artcondmatch = articolicondizione.Where(condizione).Count();

                            if (artcondmatch == 0 || artcondmatch < qtaMinimoCondizione)
                                return [];
                        }
                        else
                        {
                            FilterContract filters = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(articoliCondizione);
                            // A JSON filter with no predicates and a zero minimum imposes no
                            // condition at all.
                            if (filters.Predicates.Count > 0 || qtaMinimoCondizione > 0)
                            {
                                Expression<Func<ArticoloContract, bool>> condarticolo = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filters);
                                int artcondmatch = articolicondizione.Where(condarticolo).Count();

                                if (artcondmatch == 0 || artcondmatch < qtaMinimoCondizione)
                                    return [];
                            }
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    string errore = $"Errore durante la validazione degli articoli condizione per il cluster {cluster.ToString()} della promozione {cluster.PromozioneID}:" + ex.Message;
                    logger?.Error(errore);
                    logger?.Error(ex.StackTrace);
                    return [];
                }

                //recupero articoli esclusi
                try
                {
                    // The stored exclusions are a list of expressions. Each one removes its
                    // matches from the target set through Except, which also collapses duplicate
                    // articles.
                    if (cluster.CampiUtente.ContainsKey("ARTICOLIESCLUSI"))
                    {
                        List<Expression<Func<ArticoloContract, bool>>> esclusi = (List<Expression<Func<ArticoloContract, bool>>>)(cluster.CampiUtente["ARTICOLIESCLUSI"]);
                        foreach (var item in esclusi)
                        {
                            articolitarget = articolitarget.Except(articolitarget.Where(item));
                        }
                    }
                    else
                    { 
                        // Each non-empty JSON entry with predicates removes its matching articles.
                        // If articoliEsclusi is null, the loop throws and the catch returns an
                        // empty list.
                        foreach (string articoliesclusi in articoliEsclusi)
                        {
                            if (!string.IsNullOrEmpty(articoliesclusi))
                            {
                                FilterContract filtriesclusi = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(articoliesclusi);
                                if (filtriesclusi.Predicates.Count > 0)
                                {
                                    Expression<Func<ArticoloContract, bool>> condarticolo = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filtriesclusi);
                                    articolitarget = articolitarget.Except(articolitarget.Where(condarticolo));
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    string errore = $"Errore durante la validazione degli articoli esclusi per il cluster {cluster.ToString()} della promozione {cluster.PromozioneID}:" + ex.Message;
                    logger?.Error(errore);
                    logger?.Error(ex.StackTrace);
                    return [];
                }


                if (escludiNovita)
                    articolitarget = articolitarget.Where(w => w.Novita == false);

                // Checked again because the exclusions and the new-article filter may have emptied
                // the target set.
                if (articolitarget.Count() == 0 && articoliSostitutivi.Count == 0)
                    return [];

                // Ordering applies to the candidate lines, not to the article set. Any rule other
                // than SORT_DESC sorts ascending, and a null rule keeps the incoming order.
                if (regolaOrdinamento != null)
                {
                    if (ordinaPrezzoVendita)
                    {
                        if (regolaOrdinamento == RegolaOrdinamentoArticoliEnum.SORT_DESC)
                            righevalide = righevalide.OrderByDescending(o => o.PrezzoUnitario).ToList();
                        else
                            righevalide = righevalide.OrderBy(o => o.PrezzoUnitario).ToList();
                    }
                    else
                    {
                        if (regolaOrdinamento == RegolaOrdinamentoArticoliEnum.SORT_DESC)
                            righevalide = righevalide.OrderByDescending(o => o.PrezzoListino).ToList();
                        else
                            righevalide = righevalide.OrderBy(o => o.PrezzoListino).ToList();
                    }
                }
                // Substitute lines linked to a different promotion are withheld; those linked to
                // this cluster's promotion stay eligible.
                List<int> righesosdaescludere = articoliSostitutivi.Where(w => w.PromozioneID != cluster.PromozioneID).Select(s => s.NumeroRigaSostituto).ToList();
                // Target membership uses the default equality of ArticoloContract, and the
                // filtered query is re-run for every line it checks.
                righefiltrate = righevalide.Where(w => articolitarget.Contains(w.Articolo) && !righesosdaescludere.Contains(w.NumeroRiga)).ToList();
                return righefiltrate.Where(w => !righeDaEscludere.Contains(w.NumeroRiga)).ToList();
            }
            catch (Exception ex)
            {
                string errore = $"Errore durante la ricerca degli articoli validi per il cluster {cluster.ToString()} della promozione {cluster.PromozioneID}:" + ex.Message;
                logger?.Error(errore);
                logger?.Error(ex.StackTrace);
                return [];
            }
        }

        /// <summary>
        /// Trims the count down to a whole multiple and then to limite multiples. Example:
        /// righeValide 7, multipli 3, limite 1 gives remainder 1, then 6, capped at 3. A multipli
        /// of 0 or less returns righeValide unchanged and ignores the limit; a limite of 0 means no
        /// cap.
        /// </summary>
        public static int GetMassimoRigheValutabili(int righeValide, int multipli, int limite)
        {
            int righeValutabili = righeValide;
            if (multipli > 0)
            {
                //verifico eccedenze sul multiplo
                int resto = righeValide % multipli;
                righeValutabili = righeValutabili - resto;

                if (righeValutabili > 0 && limite > 0)
                {
                    int qtamassima = limite * multipli;
                    righeValutabili = righeValutabili >= qtamassima ? qtamassima : righeValutabili;
                }
            }
            return righeValutabili;
        }

        /// <summary>
        /// Returns the sale total and the quantity outside this cluster's lines, plus a value for
        /// minimum checks.
        /// </summary>
        public static TotaliValutabili GetTotaliValutabili(VenditaContract vendita, List<ClusterValue> righeAltriCluster,
                                                            List<ClusterValue> righeCluster, decimal minimoValutato,
                                                            decimal scontoTestata, List<int> righeEscluseMinimo)
        {
            decimal qtacluster, importorighealtricluster, totaleParziale;
            qtacluster = importorighealtricluster = totaleParziale = 0m;

            List<int> numeririgaaltricluster = [];
            List<int> numeririgacluster = [];
            // Gathers this cluster's line numbers and sums its quantities.
            righeCluster.ForEach(f =>
            {
                numeririgacluster.AddRange(f.RigheVendita.Select(s => s.NumeroRiga));
                qtacluster += f.RigheVendita.Sum(s => s.Qta);
            });
            righeAltriCluster.ForEach(f =>
            {
                numeririgaaltricluster.AddRange(f.RigheVendita.Select(s => s.NumeroRiga));
                // For other clusters, the cluster's own line totals are summed, skipping
                // ScontoMerce lines, so that they can be added back after the sale's totals for
                // those lines are removed.
                importorighealtricluster += f.RigheVendita.Where(w => !w.ScontoMerce).Sum(s => s.Totale);
            });
            decimal totaleqta = vendita.TotaleQta - qtacluster;

            // Takes totals from the sale's own lines; a line present in both groups is counted
            // once because the sale lines are filtered, not the clusters.
            totaleParziale = vendita.Righe.Where(w => numeririgacluster.Contains(w.NumeroRiga) || numeririgaaltricluster.Contains(w.NumeroRiga)).Sum(s => s.Totale);
            decimal totalerigheesclusedaminimo = vendita.Righe.Where(w => righeEscluseMinimo.Contains(w.NumeroRiga)).Sum(s => s.Totale);

            decimal totale = vendita.Totale - totaleParziale - scontoTestata + importorighealtricluster;
            // Same as above, but it subtracts minimoValutato and the excluded lines instead of the
            // header discount. With minimoValutato 20 and excluded lines totalling 15: 200 - 80 -
            // 20 - 15 + 25 = 110.
            decimal valoreminimo = vendita.Totale - totaleParziale - minimoValutato - totalerigheesclusedaminimo + importorighealtricluster;

            return new(totale, valoreminimo, totaleqta);
            
        }

        /// <summary>
        /// Only articles on MERCE lines are tested against the new-article flag and the JSON
        /// filters. Deserialization errors are not caught here and reach the caller.
        /// </summary>
        public static List<int> GetArticoliDaEscludereMinimo(bool escludiNovita, List<VenditaRigaContract> righe, List<string> articoliEsclusi)
        {
            IQueryable<ArticoloContract> articolilistino = righe.Where(w => 
                w.TipoRiga.Equals(TipoRigaVenditaEnum.MERCE)).Select(s => s.Articolo).AsQueryable();

            List<ArticoloContract> articolidaescludere = [];

            if (escludiNovita)
                articolidaescludere.AddRange(articolilistino.Where(w => w.Novita));

            foreach (string articoloescluso in articoliEsclusi)
            {
                if (!string.IsNullOrEmpty(articoloescluso))
                {
                    FilterContract filtriesclusi = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(articoloescluso);
                    if (filtriesclusi.Predicates.Count > 0)
                    {
                        Expression<Func<ArticoloContract, bool>> condarticolo = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filtriesclusi);
                        articolidaescludere.AddRange(articolilistino.Where(condarticolo));
                    }
                }
            }

            // Matches against every line whatever its type, so a gift line carrying an excluded
            // article is returned too. An article added twice does not duplicate line numbers,
            // because the list is only used for Contains.
            var righeDaEscludere = righe.Where(w => articolidaescludere.Contains(w.Articolo)).Select(s => s.NumeroRiga).ToList();

            return righeDaEscludere;
        }
    }
}
