/*
 * Decides whether a sale counts as a visit in a visita premiata campaign and, if it does, builds
 * the registration with the points earned and whether the campaign is completed; null means the
 * visit is not registered. Validate reads the first detail entry of the campaign and sums its
 * point rows for the current week, month or lifetime twice, once over the sale causali and once
 * over the period causali, then branches on whether the two differ. GetImportoValutabile supplies
 * the amount that purchase points are computed on. GetPuntiNelPeriodo and GetVisiteNelPeriodo
 * share the same row filters: one sums the points, the other returns the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Common.Utils;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.PRM.Contracts.Responses;
using TelnoVex.R1Engine.PRM.Entities.ClusterVisitaPremiata;
using Newtonsoft.Json;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public static class VisitaPremiataValidator
    {
        /// <summary>
        /// se non ho ancora assegnato punti nel periodo:
        ///     - se con vendita non vengono generati punti ma non ho ancora una visita in sospeso, la visita comunque impegna il cliente quindi viene registrata e indico 0  punti
        ///     - se con vendita non vengono generati punti e ho già una visita in sospeso, la visita non viene considerata e quindi non registro nulla
        /// se ho già assegnato punti:
        ///     se con vendita ho un assegnamento o non un assegnamento, la visita viene considerata quindi registro e indico i punti previsti da configurazione
        /// </summary>
        public static RegistrazioneVisitaResponse Validate(VisitaPremiata vp, VenditaContract vendita, int[] causaliVendita, int[] causaliPuntiPeriodo)
        {
            // Stays null on every early return below, so callers get null rather than a response
            // when the sale is not registered.
            RegistrazioneVisitaResponse? responseVisita = null;
            // Only the first entry of VisitaPremiataDettagli is read; with none, every count below
            // is zero and the response marks a first visit.
            var lastVp = vp.VisitaPremiataDettagli.Count > 0 ? vp.VisitaPremiataDettagli.ElementAt(0) : null;
            // A sale without a loyalty code is never registered, and neither is one for a campaign
            // whose first detail entry is already marked complete.
            if (string.IsNullOrEmpty(vendita.CodFidelity))
                return responseVisita;
            if (lastVp is not null && lastVp.Completa)
                return responseVisita;
            
            // The most points one period can give, visit points plus purchase points, e.g. 1 + 4 =
            // 5; used below as the per-period cap.
            int puntiMax = vp.PuntiVisita + vp.PuntiConAcquisto;
            decimal impValutabile = GetImportoValutabile(vp, vendita);
            // A sale counts as a purchase when it has at least one article row, whatever its
            // amount.
            var conAcquisto = vendita.Righe
                                .Count(w => w.TipoRiga == TipoRigaVenditaEnum.Articolo) > 0;
            // Lifetime total of every point row in the detail, with no filter on reversal or
            // causale; it is compared with PuntiTotali for completion.
            var puntiAssegnati = lastVp is not null ? lastVp.VisitaPremiataDettaglioRighe.Sum(s => s.Punti) : 0;
            // The same period sum is taken twice, once over causaliVendita and once over
            // causaliPuntiPeriodo; whether the two differ selects the branch below.
            var puntiNelPeriodo = GetPuntiNelPeriodo(vp.Intervallo, lastVp, vendita.Data, causaliVendita);
            var puntiNelPeriodoPerIlCalcolo = GetPuntiNelPeriodo(vp.Intervallo, lastVp, vendita.Data, causaliPuntiPeriodo);
            var countAcquisti = lastVp is not null ? lastVp.VisitaPremiataDettaglioRighe.Count(w => w.ConAcquisto) : 0;

            var fulfilledThreshold = false;
            // True when the period holds no points under the period causali; only the lifetime
            // branch reads it.
            var hasPendingFirstVisit = puntiNelPeriodoPerIlCalcolo == 0;
            // True when lifetime points already reach PuntiTotali but fewer purchases than
            // required were made; in that state the sale passes the cap and closed-period checks
            // below, so it can still be registered.
            var puntiMaggioriUguali = puntiAssegnati >= vp.PuntiTotali && countAcquisti < vp.TotaleAcquistiObbligatori;
            var sommaPiuGrigliaDiverso = !(puntiNelPeriodo == puntiNelPeriodoPerIlCalcolo);
            var lstVisiteNelPeriodo = GetVisiteNelPeriodo(vp.Intervallo, lastVp, vendita.Data, causaliVendita);

            // Weekly and monthly campaigns: decide from what the period already holds whether this
            // sale may add anything.
            if (vp.Intervallo != IntervalloVisitaPremiataEnum.Vita)
            {
                // Threshold counts as fulfilled when the period already holds points but none of
                // its visits was a purchase; the visit points are then used up and the calculation
                // below grants purchase points only.
                if (puntiNelPeriodoPerIlCalcolo > 0 && !lstVisiteNelPeriodo.Any(a => a.ConAcquisto))
                    fulfilledThreshold = true;
                                
                // With the two sums differing, a sale under the cap is refused when it brings no
                // purchase into a period whose visit points are used; a period at or above the cap
                // refuses it unless purchases are still owed.
                if (sommaPiuGrigliaDiverso)
                {
                    if (puntiNelPeriodoPerIlCalcolo < puntiMax)
                    {
                        if (fulfilledThreshold && puntiNelPeriodoPerIlCalcolo > 0 && !conAcquisto && !puntiMaggioriUguali)
                        {
                            return responseVisita;
                        }
                    }
                    else if (!puntiMaggioriUguali)
                    {
                        return responseVisita;
                    }
                }
                else
                {
                    // Equal positive sums with the threshold flag off mean a visit in the period
                    // already had a purchase, so the period is closed unless purchases are still
                    // owed.
                    if (puntiNelPeriodo > 0 && !fulfilledThreshold)
                    {
                        if (!puntiMaggioriUguali)
                            return responseVisita; //a parità di puntiNelPeriodoPerIlCalcolo considero il contatore chiuso solo se ho raggiunto la soglia minima configurata per aggiungere punti
                    }
                    if(fulfilledThreshold && !conAcquisto)
                        return responseVisita; //la visita viene perchè sono vincolato alla soglia e non ho soglia in questa vendita
                }
            }

            // Lifetime campaigns have no period cap. Once points exist, the first recorded visit
            // on the sale's calendar day decides: if it was a purchase, or neither it nor this
            // sale is, the sale is refused.
            if (vp.Intervallo == IntervalloVisitaPremiataEnum.Vita && !hasPendingFirstVisit)
            {
                var firstVisit = lstVisiteNelPeriodo.Where(w => w.DataVisita.Date.Equals(vendita.Data.Date)).FirstOrDefault();
                if (firstVisit is not null)
                {
                    if (firstVisit.ConAcquisto)
                        return responseVisita;
                    if (!firstVisit.ConAcquisto && !conAcquisto)
                        return responseVisita;
                }
            }

            short puntiActualConAcquisto = 0;

            #region calcolo punti per questa visita premiata
            if (conAcquisto && vp.PuntiConAcquisto > 0) //con acquisto 
            {
                // With a multiple threshold, points scale with the whole multiples the amount
                // reaches: 47.50 over 10 truncates to 4, times 2 purchase points gives 8.
                // SogliaMinima is not checked on this path.
                if (vp.SogliaMultipla > 0)
                {
                    short numMolt = (short)(impValutabile / vp.SogliaMultipla);
                    puntiActualConAcquisto = (short)(numMolt * vp.PuntiConAcquisto);
                }
                else if (impValutabile >= vp.SogliaMinima)
                {
                    // Otherwise the flat purchase points are given once the amount reaches
                    // SogliaMinima, and none below it.
                    puntiActualConAcquisto = vp.PuntiConAcquisto;
                }
            }

            short puntiActual = 0;
            // When the period's visit points are used up, only purchase points are awarded;
            // otherwise visit points are added on top, e.g. 1 + 8 = 9.
            if (fulfilledThreshold)
                puntiActual = puntiActualConAcquisto;
            else
            {
                puntiActual = (short)(vp.PuntiVisita + puntiActualConAcquisto);
            }

            if(vp.Intervallo != IntervalloVisitaPremiataEnum.Vita)
            { 
                // Clamp to what the period can still take, e.g. a cap of 5 with 3 already given
                // leaves 2, so 5 computed points become 2. Lifetime campaigns are not clamped.
                var puntiPrev = puntiMax - puntiNelPeriodoPerIlCalcolo;
                puntiActual = puntiActual <= puntiPrev ? puntiActual : (short)puntiPrev;
            }
            #endregion

            responseVisita = new RegistrazioneVisitaResponse();
            responseVisita.Causale = OperazioneCausaleEnum.Append;
            responseVisita.CodFidelity = vendita.CodFidelity;
            responseVisita.Punti = puntiActual;
            responseVisita.ConAcquisto = conAcquisto;
            // True only when the campaign has no detail entry at all, not merely when the current
            // period is empty.
            responseVisita.PrimaVisita = lastVp == null;

            var previstoFinale = puntiAssegnati + puntiActual;
            // Completion is judged on lifetime points including this sale, e.g. 18 already given
            // plus 2 now reaches a PuntiTotali of 20.
            if (previstoFinale >= vp.PuntiTotali)
            {
                if (vp.TotaleAcquistiObbligatori > 0)
                {
                    // With 3 required purchases, the campaign completes once the count including
                    // this sale reaches 3.
                    if ((countAcquisti + (conAcquisto ? 1 : 0)) >= vp.TotaleAcquistiObbligatori)
                    {
                        responseVisita.Completata = true;
                    }
                }
                else //non è in vigore la soglia di acquisto cumulativo ed invalido immediatamente
                {
                    responseVisita.Completata = true;
                }
            }

            return responseVisita;
        }
        /// <summary>
        /// Computes the amount purchase points are based on: the sale total minus the totals of
        /// article rows whose article matches an exclusion filter or, with EscludiNovita, is marked
        /// new. For example, a total of 100 with excluded rows worth 30 gives 70.
        /// </summary>
        private static decimal GetImportoValutabile(VisitaPremiata vp, VenditaContract vendita)
        {
            // Starts from the whole sale total, which may include non-article rows; only article
            // rows are ever subtracted from it.
            var impVp = vendita.Totale;
            List<VenditaRigaContract> righeArticolo = vendita.Righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.Articolo)).ToList();
            IQueryable<ArticoloContract> articoli = righeArticolo.Select(s => s.Articolo).AsQueryable();
            List<ArticoloContract> articoliDaPromozione = new List<ArticoloContract>();
            if (vp.ArticoliEsclusi.Count > 0)
            {
                foreach (VisitaPremiataArticoliEsclusi ae in vp.ArticoliEsclusi)
                {
                    if (!string.IsNullOrEmpty(ae.ArticoliEsclusi))
                    {
                        // Each exclusion entry holds a JSON filter, turned into a predicate and
                        // run over the sale's articles; matches from several entries are
                        // accumulated.
                        var filtriRequest = JsonConvert.DeserializeObject<FilterContract>(ae.ArticoliEsclusi);
                        if (filtriRequest.Predicates.Count > 0)
                        {
                            var predicato = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(filtriRequest);
                            articoliDaPromozione.AddRange(articoli.Where(predicato).ToList());
                        }
                    }
                }
            }
            if (vp.EscludiNovita)
                articoliDaPromozione.AddRange(articoli.Where(w => w.Novita == true).ToList());

            decimal sommaRigheSenzaArticoliPromo;

            if (articoliDaPromozione.Count > 0)
            {

                // Codes are de-duplicated and rows are matched by article code, so a row matched
                // by several filters is subtracted once, while every row sharing an excluded code
                // is subtracted.
                List<string> itemcodes = articoliDaPromozione.Select(s => s.Codice).Distinct().ToList();
                sommaRigheSenzaArticoliPromo = righeArticolo.Where(w => itemcodes.Contains(w.CodiceArticolo)).Sum(s => s.Totale);
                impVp -= sommaRigheSenzaArticoliPromo;
            }
            return impVp;
        }

        /// <summary>
        /// Sums the points of detail rows that are not reversed (Stornato false, IDStornato not
        /// positive) and whose causale is in the given set. Weekly and monthly rows also need a
        /// store code and a visit date in the sale's period; lifetime takes any date or store. A
        /// null detail or other period gives 0.
        /// </summary>
        public static int GetPuntiNelPeriodo(IntervalloVisitaPremiataEnum periodo, VisitaPremiataDettaglio dettaglioVP, DateTime dataVendita, int[] causaliVendita)
        {
            if (dettaglioVP is null)
                return 0;
            switch (periodo)
            {
                case IntervalloVisitaPremiataEnum.Settimana:
                    // The lower bound compares the full DataVisita timestamp, while the upper
                    // bound compares only its date part.
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w => !string.IsNullOrEmpty(w.ExtCodiceNegozio) &&
                                                                     w.DataVisita >= DateHelper.FirstDayOfWeek(dataVendita) &&
                                                                     w.DataVisita.Date <= DateHelper.LastDayOfWeek(dataVendita) &&
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).Sum(s => s.Punti);
                case IntervalloVisitaPremiataEnum.Mese:
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w => !string.IsNullOrEmpty(w.ExtCodiceNegozio) &&
                                                                     w.DataVisita >= DateHelper.FirstDayOfMonth(dataVendita) &&
                                                                     w.DataVisita.Date <= DateHelper.LastDayOfMonth(dataVendita) &&
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).Sum(s => s.Punti);
                case IntervalloVisitaPremiataEnum.Vita:
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w =>
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).Sum(s => s.Punti);
            }
            return 0;
        }
        /// <summary>
        /// Returns the same rows that GetPuntiNelPeriodo sums, with identical filters; Validate
        /// relies on the two staying in step, so any change must be made to both.
        /// </summary>
        public static List<VisitaPremiataDettaglioRiga> GetVisiteNelPeriodo(IntervalloVisitaPremiataEnum periodo, VisitaPremiataDettaglio dettaglioVP, DateTime dataVendita, int[] causaliVendita)
        {
            if (dettaglioVP is null)
                return new List<VisitaPremiataDettaglioRiga>();

            switch (periodo)
            {
                case IntervalloVisitaPremiataEnum.Settimana:
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w => !string.IsNullOrEmpty(w.ExtCodiceNegozio) &&
                                                                     w.DataVisita >= DateHelper.FirstDayOfWeek(dataVendita) &&
                                                                     w.DataVisita.Date <= DateHelper.LastDayOfWeek(dataVendita) &&
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).ToList();
                case IntervalloVisitaPremiataEnum.Mese:
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w => !string.IsNullOrEmpty(w.ExtCodiceNegozio) &&
                                                                     w.DataVisita >= DateHelper.FirstDayOfMonth(dataVendita) &&
                                                                     w.DataVisita.Date <= DateHelper.LastDayOfMonth(dataVendita) &&
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).ToList();
                case IntervalloVisitaPremiataEnum.Vita:
                    return dettaglioVP.VisitaPremiataDettaglioRighe.Where(w =>
                                                                     !w.Stornato &&
                                                                     w.IDStornato <= 0 &&
                                                                     causaliVendita.Contains(w.CausaleID)
                                                                        ).ToList();
            }
            return new List<VisitaPremiataDettaglioRiga>();
        }
    }
}
