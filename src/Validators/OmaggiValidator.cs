/*
 * Decides whether a gift promotion (Omaggio) applies to a sale and how many free units it grants,
 * returning either an empty list or a single ClusterValue. Both Validate and ValidateNoTarget run
 * the same gates in order: the promotion must not already be in the applied list, then the sale
 * must reach the minimum spend and piece count. Next, the local GetRigheValide finds the
 * qualifying condition rows. The gift count is QtaOmaggio when Multipli is not positive, otherwise
 * QtaOmaggio times the number of whole multiples. Validate also requires target rows from
 * ValidatorHelper and attaches them to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Common.Utils;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public static class OmaggiValidator
    {
        public static List<ClusterValue> Validate(Omaggio omaggio, VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, ILoggerValidator logger)
        {
            var lst = new List<ClusterValue>();

            // A promotion counts as already applied only when PromozioneID, Id and Cluster all
            // match an entry in righeGlobaliApplicate; any match returns an empty list.
            var giaApplicati = righeGlobaliApplicate.Where(w => w.Cluster.PromozioneID == omaggio.PromozioneID && w.Cluster.Id == omaggio.Id && w.Cluster.Cluster == omaggio.Cluster).ToList();

            if (giaApplicati.Count > 0) return lst;

            // The comparisons are strict, so a total exactly equal to MinimoSpesa, or a quantity
            // equal to QtaMinimoPezzi, still passes.
            if (vendita.Totale < omaggio.MinimoSpesa) return lst;

            if (vendita.TotaleQta < omaggio.QtaMinimoPezzi) return lst;

            // These condition rows only drive the multiples calculation; in the flat case they are
            // computed but not read.
            var righeCondizione = GetRigheValide(omaggio, vendita.Righe, omaggio.QtaMinimoCondizione, omaggio.ArticoliCondizione,
                omaggio.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(), omaggio.EscludiNovita).ToList();

            // The helper's result decides both whether the gift is granted at all and which rows
            // are attached to the result below.
            var righeValide = ValidatorHelper.GetRigheValide(omaggio, vendita.Righe, RegolaOrdinamentoArticoliEnum.NonOrdinare, false, omaggio.QtaMinimoCondizione, omaggio.ArticoliCondizione, omaggio.ArticoliTarget,
               omaggio.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(), omaggio.EscludiNovita, righeDaEscludere, articoliSostitutivi, logger).ToList();

            if (righeValide.Count > 0)
            {
                ClusterValue clusterValue = null;
                // The negated test covers zero and negative values, which both mean a flat gift of
                // QtaOmaggio regardless of how many condition rows there are.
                if (!(omaggio.Multipli > 0))
                {
                    clusterValue = new ClusterValue();
                    clusterValue.BestChoice = false;
                    clusterValue.Cluster = omaggio;
                    clusterValue.Omaggi = omaggio.QtaOmaggio;
                    lst.Add(clusterValue);
                }
                else if (righeCondizione.Count > 0)
                {
                    // Calcolo il limite di righe valutabili in funzione dei multipli
                    int limiteRighe = ValidatorHelper.GetMassimoRigheValutabili(righeCondizione.Count, omaggio.Multipli, omaggio.LimiteMaxApplicabilita);

                    // At least one full multiple must fit in the row limit, otherwise no
                    // ClusterValue is created and clusterValue stays null.
                    if (limiteRighe >= omaggio.Multipli)
                    {
                        // For example, a limit of 4 rows with Multipli 2 gives 2 multiples, so
                        // QtaOmaggio 1 grants 2 gifts.
                        var multipliCount = limiteRighe / omaggio.Multipli;

                        clusterValue = new ClusterValue();
                        clusterValue.BestChoice = false;
                        clusterValue.Cluster = omaggio;
                        clusterValue.Omaggi = multipliCount * omaggio.QtaOmaggio;
                        lst.Add(clusterValue);
                    }
                }

                // clusterValue is null when the multiples path found no condition rows or too few
                // for one multiple.
                if (clusterValue != null)
                {
                    for (var i = 0; i < righeValide.Count; i++)
                    {
                        var item = new VenditaRigaItem();
                        item.CodiceArticolo = righeValide[i].CodiceArticolo;
                        item.NumeroRiga = righeValide[i].NumeroRiga;
                        // Each valid row is recorded by article code and row number with a
                        // quantity of zero.
                        item.Qta = 0;
                        clusterValue.RigheVendita.Add(item);
                    }

                }
            }

            
            return lst;
        }

        /// <summary>
        /// Same gates and gift calculation as Validate, but with no target rows, no row exclusions
        /// and no substitute articles; the returned ClusterValue gets no RigheVendita entries.
        /// </summary>
        public static List<ClusterValue> ValidateNoTarget(Omaggio omaggio, VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate)
        {
            var lst = new List<ClusterValue>();

            var giaApplicati = righeGlobaliApplicate.Where(w => w.Cluster.PromozioneID == omaggio.PromozioneID && w.Cluster.Id == omaggio.Id && w.Cluster.Cluster == omaggio.Cluster).ToList();

            if (giaApplicati.Count > 0) return lst;

            if (vendita.Totale < omaggio.MinimoSpesa) return lst;

            if (vendita.TotaleQta < omaggio.QtaMinimoPezzi) return lst;

            var righeCondizione = GetRigheValide(omaggio, vendita.Righe, omaggio.QtaMinimoCondizione, omaggio.ArticoliCondizione,
                omaggio.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(), omaggio.EscludiNovita).ToList();


            // With Multipli not positive the flat gift is granted even when righeCondizione is
            // empty, because Validate's righeValide check has no counterpart here.
            if (!(omaggio.Multipli > 0))
            {
                ClusterValue clusterValue = new ClusterValue();
                clusterValue.BestChoice = false;
                clusterValue.Cluster = omaggio;
                clusterValue.Omaggi = omaggio.QtaOmaggio;
                lst.Add(clusterValue);
            }
            else if (righeCondizione.Count > 0)
            {
                // Calcolo il limite di righe valutabili in funzione dei multipli
                int limiteRighe = ValidatorHelper.GetMassimoRigheValutabili(righeCondizione.Count, omaggio.Multipli, omaggio.LimiteMaxApplicabilita);

                if (limiteRighe >= omaggio.Multipli)
                {
                    var multipliCount = limiteRighe / omaggio.Multipli;

                    ClusterValue clusterValue = new ClusterValue();
                    clusterValue.BestChoice = false;
                    clusterValue.Cluster = omaggio;
                    clusterValue.Omaggi = multipliCount * omaggio.QtaOmaggio;
                    lst.Add(clusterValue);
                }

            }

            return lst;
        }

        /// <summary>
        /// Works only on NormaleNoPromo rows. The condition filter acts as a gate and does not
        /// narrow the result, so the rows returned are all non-promo rows whose article survives
        /// the exclusion and novelty filters.
        /// </summary>
        public static IEnumerable<VenditaRigaContract> GetRigheValide(Omaggio omaggio, IEnumerable<VenditaRigaContract> righe, decimal qtaMinimoCondizione,
                string articoliCondizione, IEnumerable<string> articoliEsclusi, bool escludiNovita)
        {
            var righeNoPromo = righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.NormaleNoPromo)).ToList();

            IQueryable<ArticoloContract> articoliValidabili = righeNoPromo.Select(s => s.Articolo).AsQueryable();

            IQueryable<ArticoloContract> articolivalutabili = righeNoPromo.Select(s => s.Articolo).AsQueryable();

            // A sale with no non-promo rows yields an empty list before any filter is parsed.
            if (articolivalutabili.Count() == 0)
                return new List<VenditaRigaContract>();

            #region Articoli Condizione

            if (!string.IsNullOrEmpty(articoliCondizione))
            {
                // A precomputed expression stored in CampiUtente takes precedence over the JSON
                // text in articoliCondizione.
                if (omaggio.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                {
                    var expr = (System.Linq.Expressions.Expression<Func<ArticoloContract, bool>>)omaggio.CampiUtente["ARTICOLICONDIZIONE"];

                    var condCount = articoliValidabili.Where(expr).Count();
                    // The count is of matching rows' articles, not of quantities; with
                    // qtaMinimoCondizione 3, two matching rows fail the gate.
                    if (condCount == 0 || condCount < qtaMinimoCondizione)
                        return new List<VenditaRigaContract>();
                }
                else
                {
                    var filter = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(articoliCondizione);
                    var predicate = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filter);

                    var condCount = articoliValidabili.Where(predicate).Count();
                    if (condCount == 0 || condCount < qtaMinimoCondizione)
                        return new List<VenditaRigaContract>();
                }
            }

            #endregion

            #region Articoli Esclusi

            // The same precedence applies to exclusions: a stored list of expressions replaces the
            // JSON filters entirely.
            if (omaggio.CampiUtente.ContainsKey("ARTICOLIESCLUSI"))
            {
                var esclusi = (List<System.Linq.Expressions.Expression<Func<ArticoloContract, bool>>>)omaggio.CampiUtente["ARTICOLIESCLUSI"];

                foreach (var esc in esclusi)
                {
                    // Except removes every article that matches the predicate, and each loop
                    // iteration narrows the set further.
                    articolivalutabili = articolivalutabili.Except(articolivalutabili.Where(esc));
                }
            }
            else
            {
                foreach (var escludi in articoliEsclusi)
                {
                    if (!string.IsNullOrEmpty(escludi))
                    {
                        var filter = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(escludi);
                        // A filter that deserializes with no predicates is skipped, so it excludes
                        // nothing.
                        if (filter.Predicates.Count > 0)
                        {
                            var predicate = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filter);

                            articolivalutabili = articolivalutabili.Except(articolivalutabili.Where(predicate));
                        }
                    }
                }
            }

            #endregion

            #region Articoli Novità

            // The novelty filter is applied after the exclusions and drops every article flagged
            // Novita.
            if (escludiNovita)
                articolivalutabili = articolivalutabili.Where(w => w.Novita == false);

            #endregion

            // If every article was excluded, the result is an empty list.
            if (articolivalutabili.Count() == 0) return new List<VenditaRigaContract>();

            // Maps the surviving articles back to their sale rows, keeping the rows in their
            // original order.
            var righeValide = righeNoPromo.Where(w => articolivalutabili.Contains(w.Articolo)).ToList();

            return righeValide;
        }
    }
}
