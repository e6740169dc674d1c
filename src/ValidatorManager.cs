/*
 * Decides which promotions apply to a sale and maps the chosen evaluations to results. The
 * validation methods first keep only the promotions valid for the sale's date, channel, weekday,
 * hour, store and fidelity group, then tag the clusters to evaluate with a priority. Apart from
 * the gift path, the clusters go to ValutaRicorsivo, which repeats Valuta rounds and then enforces
 * minimum spends. Valuta runs the type-specific validators and lets RisolviConflitti keep
 * evaluations that never share a sale line. The counters and the comparer sequence are instance
 * state, so one instance should serve one validation at a time. The sale, its lines and the
 * clusters are changed in place.
 */
using Newtonsoft.Json;
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Common.Utils;
using TelnoVex.R1Engine.DSP.Contracts.Base;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Application.Comparer;
using TelnoVex.R1Engine.PRM.Application.Result;
using TelnoVex.R1Engine.PRM.Application.Validators;
using TelnoVex.R1Engine.PRM.Entities;
using TelnoVex.R1Engine.PRM.Entities.Base;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoni;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoniScontoManuali;
using TelnoVex.R1Engine.PRM.Entities.ClusterCombinate;
using TelnoVex.R1Engine.PRM.Entities.ClusterFidelity;
using TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi;
using TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;
using TelnoVex.R1Engine.PRM.Entities.ClusterUltraPersonalizzata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace TelnoVex.R1Engine.PRM.Application
{
    public class ValidatorManager
    {
        /// <summary>
        /// Key under which each validation method stores the promotion's priority in a cluster's
        /// CampiUtente (1000 when the promotion has none); Valuta reads it back for every
        /// evaluation it produces.
        /// </summary>
        private const string PRIORITA = "PRIORITA";
        /// <summary>
        /// Running sequence handed out as ComparerValue to evaluations and potentials; each
        /// validation method sets it back to 0, and it then keeps growing across all Valuta rounds
        /// and restarts of that call.
        /// </summary>
        private int comparer = 0;
        /// <summary>
        /// Counts ValutaRicorsivo calls, restarts included; only Validate resets it, and it feeds
        /// only the log, like the two counters below.
        /// </summary>
        private int cicli = 0;
        /// <summary>
        /// Conflict-resolution calls within the current ValutaRicorsivo call; reset at the start of
        /// each one, including restarts.
        /// </summary>
        private int cicliconflitti = 0;
        /// <summary>
        /// Number of alternative evaluations Validate has tried for potential lines; reset only by
        /// Validate.
        /// </summary>
        private int ciclipotenziali = 0;
        /// <summary>
        /// Optional; every use checks for null, so passing null turns logging off without changing
        /// results.
        /// </summary>
        private ILoggerValidator logger = null;
        public ValidatorManager(ILoggerValidator logger)
        {
            this.logger = logger;
        }
        /// <summary>
        /// Returns the gifts earned by the sale with no conflict resolution and no minimum-spend
        /// enforcement: each qualifying gift cluster is validated on its own and all results are
        /// mapped.
        /// </summary>
        public List<OmaggioResult> ValidateOmaggi(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, decimal minimoScontrino = decimal.Zero)
        {
            if (logger != null) logger.Log("INIZIO VALIDAZIONE OMAGGI");
            comparer = 0;
            // Lines that replaced another article are turned back into the original before
            // evaluation: the sale total loses the line's total and gains the original's. Example:
            // total 50, line total 8, original total 10 gives a sale total of 52. The sale is
            // changed in place, so the caller's objects keep the restored lines.
            if (articoliSostitutivi.Count > 0)
            {
                vendita.Righe.ForEach(f =>
                {
                    ArticoloSostitutivoItem articolosostitutivo = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
                    if (articolosostitutivo != null)
                    {
                        vendita.Totale = vendita.Totale - f.Totale;
                        vendita.Totale = vendita.Totale + articolosostitutivo.TotaleArticoloOriginale;
                        f.CodiceArticolo = articolosostitutivo.CodiceArticoloOriginale;
                        f.Articolo = articolosostitutivo.ArticoloOriginale;
                        f.PrezzoUnitario = articolosostitutivo.PrezzoUnitarioArticoloOriginale;
                        f.PrezzoListino = articolosostitutivo.PrezzoListinoArticoloOriginale;
                        f.Totale = articolosostitutivo.TotaleArticoloOriginale;
                    }
                });
            }
            // A sale with no payment line, in-system or outside the system, earns no gifts and
            // returns an empty list.
            if (!vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.Pagamento) ||
                                        a.TipoRiga.Equals(TipoRigaVenditaEnum.PagamentoFuoriSistema)))
                return new List<OmaggioResult>();
            // The sale channel maps one to one onto the promotion channel flag; a channel with no
            // case keeps Pos.
            CanalePromozioneEnum canalepromozioneenum = CanalePromozioneEnum.Pos;
            switch (vendita.Canale)
            {
                case CanaleEnum.Cassa: canalepromozioneenum = CanalePromozioneEnum.Pos; break;
                case CanaleEnum.App: canalepromozioneenum = CanalePromozioneEnum.App; break;
                case CanaleEnum.BackOffice: canalepromozioneenum = CanalePromozioneEnum.BackOffice; break;
                case CanaleEnum.Portale: canalepromozioneenum = CanalePromozioneEnum.Portale; break;
            }
            // Besides filtering, this compiles the article filters of the surviving promotions
            // into their clusters.
            var listapromovalide = GetPromozioniValide(promozioni, vendita, negozio, canalepromozioneenum);
            var listaclusters = new List<ClusterEntityBase>();
            // A gift whose MinimoSpesa is not strictly below the sale total is left out; a gift
            // with minimum 50 on a sale of exactly 50 is skipped.
            foreach (Promozione promo in listapromovalide)
            {
                // Only this promotion's own gifts get its priority and promotion code.
                var clusters = new List<ClusterEntityBase>(promo.Omaggi.Where(w => w.MinimoSpesa < vendita.Totale));
                clusters.ForEach(f =>
                {
                    // The old priority entry is removed before adding, so the same cluster objects
                    // can be tagged again on later calls or by another promotion pass without
                    // adding the key twice.
                    if (f.CampiUtente.ContainsKey(PRIORITA))
                    {
                        f.CampiUtente.Remove(PRIORITA);
                    }
                    // In GetBestChoice a lower priority wins ties, so a promotion with no priority
                    // (1000) loses ties to any with a smaller value.
                    f.CampiUtente.Add(PRIORITA, promo.Priorita ?? 1000);
                    f.CodicePromozione = promo.Codice;
                });
                listaclusters.AddRange(clusters);
            }
            var listatargetresult = new List<ClusterValue>();
            foreach (ClusterEntityBase cluster in listaclusters)
            {
                // Each gift is checked alone against the sale with an empty list of applied
                // evaluations, so gifts never compete for lines here.
                listatargetresult.AddRange(OmaggiValidator.ValidateNoTarget(cluster as Omaggio, vendita, new List<ClusterValue>()));
            }
            if (logger != null) logger.Log("FINE VALIDAZIONE OMAGGI");
            // The filtered gift clusters only feed MinimoImportoVendita, which this method
            // discards; only the Omaggi rows are returned.
            return ClusterValueToValidatorResult(listatargetresult, listapromovalide, listaclusters).Omaggi;
        }
        /// <summary>
        /// Works out which discount vouchers the sale earns for issue. The vouchers go through the
        /// full ValutaRicorsivo path, so they compete for lines and their issue minimum is
        /// enforced.
        /// </summary>
        public List<BuonoScontoResult> ValidateEmissioneBuoni(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, List<int> righeDaEscludere, decimal minimoScontrino = decimal.Zero)
        {
            if (logger != null) logger.Log("INIZIO VALIDAZIONE EMISSIONE BUONI");
            comparer = 0;
            // Same substitute-line restoration as for gifts, adjusting the sale total by the
            // difference between original and substitute totals.
            if (articoliSostitutivi.Count > 0)
            {
                vendita.Righe.ForEach(f =>
                {
                    ArticoloSostitutivoItem articolosostitutivo = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
                    if (articolosostitutivo != null)
                    {
                        vendita.Totale = vendita.Totale - f.Totale;
                        vendita.Totale = vendita.Totale + articolosostitutivo.TotaleArticoloOriginale;
                        f.CodiceArticolo = articolosostitutivo.CodiceArticoloOriginale;
                        f.Articolo = articolosostitutivo.ArticoloOriginale;
                        f.PrezzoUnitario = articolosostitutivo.PrezzoUnitarioArticoloOriginale;
                        f.PrezzoListino = articolosostitutivo.PrezzoListinoArticoloOriginale;
                        f.Totale = articolosostitutivo.TotaleArticoloOriginale;
                    }
                });
            }
            // Only an in-system payment line qualifies the sale here; gifts and Validate also
            // accept payments made outside the system.
            if (!vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.Pagamento)))
                return new List<BuonoScontoResult>();
            CanalePromozioneEnum canalepromozioneenum = CanalePromozioneEnum.Pos;
            switch (vendita.Canale)
            {
                case CanaleEnum.Cassa: canalepromozioneenum = CanalePromozioneEnum.Pos; break;
                case CanaleEnum.App: canalepromozioneenum = CanalePromozioneEnum.App; break;
                case CanaleEnum.BackOffice: canalepromozioneenum = CanalePromozioneEnum.BackOffice; break;
                case CanaleEnum.Portale: canalepromozioneenum = CanalePromozioneEnum.Portale; break;
            }
            var listapromovalide = GetPromozioniValide(promozioni, vendita, negozio, canalepromozioneenum);
            var listaclusters = new List<ClusterEntityBase>();
            foreach (Promozione promo in listapromovalide)
            {
                // Only vouchers whose issue minimum is strictly below the sale total are
                // considered, and only this promotion's own get its priority and code.
                var clusters = new List<ClusterEntityBase>(promo.Buoni.Where(w => w.MinimoSpesaEmissione < vendita.Totale));
                clusters.ForEach(f =>
                {
                    if (f.CampiUtente.ContainsKey(PRIORITA))
                    {
                        f.CampiUtente.Remove(PRIORITA);
                    }
                    f.CampiUtente.Add(PRIORITA, promo.Priorita ?? 1000);
                    Buono buono = f as Buono;
                    // The issue minimum is copied into MinimoSpesa because ValutaRicorsivo's
                    // minimum-spend checks read MinimoSpesa through IMinimoSpesa, not the issue
                    // field.
                    buono.MinimoSpesa = buono.MinimoSpesaEmissione;
                    f.CodicePromozione = promo.Codice;
                });
                listaclusters.AddRange(clusters);
            }
            // Each cluster gets its own copy of the caller's excluded lines, because
            // ValutaRicorsivo appends to these lists per cluster; one shared list would spread one
            // cluster's exclusions to all. With nothing to exclude the dictionary stays empty and
            // Valuta gives each cluster a fresh empty list.
            var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
            if (righeDaEscludere.Count > 0)
            {
                foreach (ClusterEntityBase cluster in listaclusters)
                {
                    righedaescludereincluster.Add(cluster, righeDaEscludere.ToList());
                }
            }
            if (logger != null) logger.Log("FINE VALIDAZIONE EMISSIONE BUONI");
            // sommaMinimo is false, so each voucher's minimum is checked against minimoScontrino
            // alone, without adding the minimums of clusters that passed before it; no redeemed
            // vouchers take part.
            return ClusterValueToValidatorResult(ValutaRicorsivo(listapromovalide, ref listaclusters, vendita, righedaescludereincluster, articoliSostitutivi, new List<BuonoRiscosso>(), minimoScontrino, false), listapromovalide, listaclusters).BuoniSconto;
        }
        /// <summary>
        /// Computes the document-level discounts from vouchers being redeemed. No promotion
        /// clusters are evaluated: listaclusters stays empty, so each Valuta round only runs the
        /// redemption validators over buoniRiscossi.
        /// </summary>
        public List<DocumentoResult> ValidateRiscossioneBuoniValore(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<BuonoRiscosso> buoniRiscossi, decimal minimoScontrino = decimal.Zero)
        {
            if (logger != null) logger.Log("INIZIO VALIDAZIONE RISCOSSIONE BUONI");
            comparer = 0;
            // There is no payment-line check on this path; a zero or negative sale total alone
            // stops it with an empty list.
            if (vendita.Totale <= 0)
                return new List<DocumentoResult>();
            CanalePromozioneEnum canalepromozioneenum = CanalePromozioneEnum.Pos;
            switch (vendita.Canale)
            {
                case CanaleEnum.Cassa: canalepromozioneenum = CanalePromozioneEnum.Pos; break;
                case CanaleEnum.App: canalepromozioneenum = CanalePromozioneEnum.App; break;
                case CanaleEnum.BackOffice: canalepromozioneenum = CanalePromozioneEnum.BackOffice; break;
                case CanaleEnum.Portale: canalepromozioneenum = CanalePromozioneEnum.Portale; break;
            }
            var listapromovalide = GetPromozioniValide(promozioni, vendita, negozio, canalepromozioneenum);
            var listaclusters = new List<ClusterEntityBase>();
            foreach (BuonoRiscosso item in buoniRiscossi)
            {
                if (item.Cluster.CampiUtente.ContainsKey(PRIORITA))
                {
                    item.Cluster.CampiUtente.Remove(PRIORITA);
                }
                item.Cluster.CampiUtente.Add(PRIORITA, item.Promozione.Priorita ?? 1000);
                // For a promotion voucher the usage minimum becomes MinimoSpesa, raised to the
                // voucher's value when that is positive and larger. Example: minimum 5 and value
                // 10 give 10, so the checked minimum is never below the discount amount.
                if (item.Cluster is Buono)
                {
                    Buono buono = item.Cluster as Buono;
                    buono.MinimoSpesa = buono.MinimoSpesaUtilizzo;
                    if (item.Buono.ScontoValore != null && item.Buono.ScontoValore > 0 && buono.MinimoSpesa < item.Buono.ScontoValore)
                    {
                        buono.MinimoSpesa = item.Buono.ScontoValore.Value;
                    }
                }
                // The voucher's promotion joins the valid list when filtering dropped it, because
                // ClusterValueToValidatorResult looks up each result's promotion code there by id;
                // GetPromozioniValide returns a new list, so the caller's promozioni is not
                // changed.
                if (!listapromovalide.Any(a => a.Id.Equals(item.Promozione.Id)))
                    listapromovalide.Add(item.Promozione);
            }
            var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
            if (logger != null) logger.Log("FINE VALIDAZIONE RISCOSSIONE BUONI");
            // With an empty cluster list MinimoImportoVendita stays 0; only the Documento rows are
            // returned.
            return ClusterValueToValidatorResult(ValutaRicorsivo(listapromovalide, ref listaclusters, vendita, righedaescludereincluster, new List<ArticoloSostitutivoItem>(), buoniRiscossi, minimoScontrino, true), listapromovalide, listaclusters).Documento;
        }
        /// <summary>
        /// Computes fidelity points from both Fidelity and FidelityProdotti clusters, with no
        /// payment-line check, no excluded lines and a zero starting minimum; only the
        /// PuntiFidelity rows are returned.
        /// </summary>
        public List<FidelityResult> ValidateFidelity(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi)
        {
            if (logger != null) logger.Log("INIZIO VALIDAZIONE FIDELITY");
            comparer = 0;
            // Same substitute-line restoration as the other paths, changing the sale and its lines
            // in place.
            if (articoliSostitutivi.Count > 0)
            {
                vendita.Righe.ForEach(f =>
                {
                    ArticoloSostitutivoItem articolosostitutivo = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
                    if (articolosostitutivo != null)
                    {
                        vendita.Totale = vendita.Totale - f.Totale;
                        vendita.Totale = vendita.Totale + articolosostitutivo.TotaleArticoloOriginale;
                        f.CodiceArticolo = articolosostitutivo.CodiceArticoloOriginale;
                        f.Articolo = articolosostitutivo.ArticoloOriginale;
                        f.PrezzoUnitario = articolosostitutivo.PrezzoUnitarioArticoloOriginale;
                        f.PrezzoListino = articolosostitutivo.PrezzoListinoArticoloOriginale;
                        f.Totale = articolosostitutivo.TotaleArticoloOriginale;
                    }
                });
            }
            CanalePromozioneEnum canalepromozioneenum = CanalePromozioneEnum.Pos;
            switch (vendita.Canale)
            {
                case CanaleEnum.Cassa: canalepromozioneenum = CanalePromozioneEnum.Pos; break;
                case CanaleEnum.App: canalepromozioneenum = CanalePromozioneEnum.App; break;
                case CanaleEnum.BackOffice: canalepromozioneenum = CanalePromozioneEnum.BackOffice; break;
                case CanaleEnum.Portale: canalepromozioneenum = CanalePromozioneEnum.Portale; break;
            }
            var listapromovalide = GetPromozioniValide(promozioni, vendita, negozio, canalepromozioneenum);
            var listaclusters = new List<ClusterEntityBase>();
            foreach (var promo in listapromovalide)
            {
                var clusters = new List<ClusterEntityBase>();
                clusters.AddRange(promo.Fidelity);
                clusters.AddRange(promo.FidelityProdotti);
                clusters.ForEach(f =>
                {
                    if (f.CampiUtente.ContainsKey(PRIORITA))
                    {
                        f.CampiUtente.Remove(PRIORITA);
                    }
                    f.CampiUtente.Add(PRIORITA, promo.Priorita ?? 1000);
                    f.CodicePromozione = promo.Codice;
                });
                listaclusters.AddRange(clusters);
            }
            var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
            if (logger != null) logger.Log("FINE VALIDAZIONE FIDELITY");
            // sommaMinimo is true, so clusters with a minimum spend that pass are added to the
            // minimum the next one is checked against.
            return ClusterValueToValidatorResult(ValutaRicorsivo(listapromovalide, ref listaclusters, vendita, righedaescludereincluster, articoliSostitutivi, new List<BuonoRiscosso>(), decimal.Zero, true), listapromovalide, listaclusters).PuntiFidelity;
        }
        /// <summary>
        /// Main evaluation of discounts, prices, gifts, combined and ultra-personalized promotions.
        /// After a first full evaluation it tries alternatives driven by the potential lines
        /// recorded during conflict resolution and keeps the one with the largest total Peso.
        /// </summary>
        public ValidatorResult Validate(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, List<int> righeDaEscludere, decimal minimoScontrino = decimal.Zero)
        {
            var result = new ValidatorResult();
            // The empty result is returned before logging, counter resets and substitute
            // restoration, so a sale without payment is left untouched.
            if (!vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.Pagamento) ||
                                        a.TipoRiga.Equals(TipoRigaVenditaEnum.PagamentoFuoriSistema)))
                return result;
            if (logger != null) logger.Log("INIZIO VALIDAZIONE PROMOZIONI");
            comparer = 0;
            cicli = 0;
            cicliconflitti = 0;
            ciclipotenziali = 0;
            if (articoliSostitutivi.Count > 0)
            {
                vendita.Righe.ForEach(f =>
                {
                    ArticoloSostitutivoItem articolosostitutivo = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
                    if (articolosostitutivo != null)
                    {
                        vendita.Totale = vendita.Totale - f.Totale;
                        vendita.Totale = vendita.Totale + articolosostitutivo.TotaleArticoloOriginale;
                        f.CodiceArticolo = articolosostitutivo.CodiceArticoloOriginale;
                        f.Articolo = articolosostitutivo.ArticoloOriginale;
                        f.PrezzoUnitario = articolosostitutivo.PrezzoUnitarioArticoloOriginale;
                        f.PrezzoListino = articolosostitutivo.PrezzoListinoArticoloOriginale;
                        f.Totale = articolosostitutivo.TotaleArticoloOriginale;
                    }
                });
            }
            CanalePromozioneEnum canalepromozioneenum = CanalePromozioneEnum.Pos;
            switch (vendita.Canale)
            {
                case CanaleEnum.Cassa: canalepromozioneenum = CanalePromozioneEnum.Pos; break;
                case CanaleEnum.App: canalepromozioneenum = CanalePromozioneEnum.App; break;
                case CanaleEnum.BackOffice: canalepromozioneenum = CanalePromozioneEnum.BackOffice; break;
                case CanaleEnum.Portale: canalepromozioneenum = CanalePromozioneEnum.Portale; break;
            }
            var listapromovalide = GetPromozioniValide(promozioni, vendita, negozio, canalepromozioneenum);
            var listaclusters = new List<ClusterEntityBase>();
            foreach (Promozione promo in listapromovalide)
            {
                var clusters = new List<ClusterEntityBase>();
                clusters.AddRange(promo.Sconti);
                clusters.AddRange(promo.Prezzi);
                clusters.AddRange(promo.Omaggi);
                clusters.AddRange(promo.Combinate);
                clusters.AddRange(promo.UltraPersonalizzate);
                clusters.ForEach(f =>
                {
                    if (f.CampiUtente.ContainsKey(PRIORITA))
                    {
                        f.CampiUtente.Remove(PRIORITA);
                    }
                    f.CampiUtente.Add(PRIORITA, promo.Priorita ?? 1000);
                    if (f is Buono)
                    {
                        Buono buono = f as Buono;
                        buono.MinimoSpesa = buono.MinimoSpesaUtilizzo;
                    }
                    f.CodicePromozione = promo.Codice;
                });
                listaclusters.AddRange(clusters);
            }
            var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
            // Unlike the voucher-issue path, every cluster gets an entry even when the caller
            // excludes nothing, so the potential-lines loop below can index any cluster's list by
            // key.
            listaclusters.ForEach(f => righedaescludereincluster.Add(f, righeDaEscludere.ToList()));
            var listabuoniriscossi = new List<BuonoRiscosso>();
            // First full evaluation; ValutaRicorsivo resets listaclusters to the full list it
            // received, which is copied so every retry starts from the same set.
            var listaclustervaluefinale = ValutaRicorsivo(listapromovalide, ref listaclusters, vendita, righedaescludereincluster, articoliSostitutivi, listabuoniriscossi, minimoScontrino, true);
            var listaclustercopy = listaclusters.ToList();
            // Total weight of the first evaluation, kept to log whether a retry beat it.
            var pesoiniziale = listaclustervaluefinale.Sum(s => s.Peso);
            decimal pesofinale = 0;
            if (logger != null) logger.Log($"PESO VALUTAZIONE INIZIALE: {pesoiniziale}");
            if (listaclustervaluefinale.Count > 0)
            {
                var listaclustervalue = new List<List<ClusterValue>>();
                listaclustervalue.Add(listaclustervaluefinale);
                // Alternatives are tried only when some chosen evaluation carries potential lines,
                // which RisolviConflitti adds when a multi-line winner kept its place against
                // rivals that had potentials.
                if (listaclustervaluefinale.Any(a => a.RighePotenziali.Count > 0))
                {
                    // Before trying the alternatives, every cluster's exclusions are reset to the
                    // ones passed in by the caller, so each try excludes only those and the lines
                    // added below.
                    foreach (var item in righedaescludereincluster)
                    {
                        item.Value.Clear();
                        item.Value.AddRange(righeDaEscludere);
                    }
                    if (logger != null) logger.Log($"++INIZIO VALUTAZIONE RIGHE POTENZIALI");
                    var res = listaclustervaluefinale;
                    foreach (ClusterValue cv in listaclustervaluefinale)
                    {
                        // Duplicate potential lines are removed with RighePotenzialiComparer; the
                        // number of distinct ones sets how many retries this evaluation triggers.
                        cv.RighePotenziali = cv.RighePotenziali.Distinct(new RighePotenzialiComparer()).ToList();
                        foreach (var r in cv.RighePotenziali)
                        {
                            // Each retry follows the latest result: the evaluation of the same
                            // cluster is looked up in res, and when that cluster no longer appears
                            // there the retry is skipped.
                            ClusterValue potenziale = res.Where(w => w.Cluster.Equals(cv.Cluster)).FirstOrDefault();
                            if (potenziale != null)
                            {
                                ciclipotenziali++;
                                if (logger != null) logger.Log($"CICLO POTENZIALI: {ciclipotenziali}");
                                // The line excluded is the first sale line of that cluster's
                                // evaluation in the latest result, not the potential line itself.
                                // Exclusions are not reset between retries, so each retry for a
                                // cluster excludes one more of its lines on top of the earlier
                                // ones.
                                var numeroriga = potenziale.RigheVendita.First().NumeroRiga;
                                righedaescludereincluster[potenziale.Cluster].Add(numeroriga);
                                var listacluster = listaclustercopy.ToList();
                                // Each retry gets a fresh copy of the cluster list, because
                                // ValutaRicorsivo narrows the list it receives by ref during its
                                // rounds.
                                res = ValutaRicorsivo(listapromovalide, ref listacluster, vendita, righedaescludereincluster, articoliSostitutivi, listabuoniriscossi, minimoScontrino, true);
                                listaclustervalue.Add(res);
                                if (logger != null) logger.Log($"PESO CICLO {ciclipotenziali}: {listaclustervaluefinale.Sum(s => s.Peso)}");
                            }
                        }
                    }
                    if (logger != null) logger.Log($"++FINE CICLO POTENZIALI: {ciclipotenziali}");
                }
                // The candidate list with the highest total Peso wins; OrderByDescending is
                // stable, so on a tie the earliest list, the first evaluation, is kept. Example:
                // totals 12, 15 and 9 pick the 15.
                listaclustervaluefinale = listaclustervalue.OrderByDescending(o => o.Sum(s => s.Peso)).First();
            }
            pesofinale = listaclustervaluefinale.Sum(s => s.Peso);
            if (pesoiniziale != pesofinale)
                if (logger != null) logger.Log($"!!!!SELEZIONATA BESTCHOICE DIFFERENTE DALLA VALUTAZIONE INIZIALE!!!!");
            if (logger != null) logger.Log($"PESO RISULTATO BESTCHOICE: {pesofinale}");
            if (logger != null) logger.Log("FINE VALIDAZIONE PROMOZIONI");
            // listaclusters holds the full cluster list here, so MinimoImportoVendita covers every
            // cluster that produced a line, document or gift row.
            return ClusterValueToValidatorResult(listaclustervaluefinale, listapromovalide, listaclusters);
        }
        /// <summary>
        /// Runs Valuta again and again until no new evaluation is returned or every sale line is
        /// covered. It then enforces minimum spend. When a cluster misses its minimum, its cheapest
        /// line is excluded and the whole evaluation restarts through recursion. righeDaEscludere
        /// is changed in place and builds up across the recursive calls. clusters is restored to
        /// the list it held before the first round.
        /// </summary>
        private List<ClusterValue> ValutaRicorsivo(List<Promozione> promovalide, ref List<ClusterEntityBase> clusters, VenditaContract vendita, Dictionary<ClusterEntityBase, List<int>> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, List<BuonoRiscosso> buoniRiscossi, decimal minimoIniziale, bool sommaMinimo)
        {
            // cicliconflitti restarts with each call, restarts included, while cicli keeps
            // growing; both feed only the log.
            cicliconflitti = 0;
            cicli++;
            if (logger != null) logger.Log($"INIZIO ValutaRicorsivo Ciclo: {cicli}");
            if (logger != null) logger.Log($"Clusters da valutare: {clusters.Count}");
            // Snapshot taken before Valuta narrows clusters to those that produced evaluations;
            // restarts begin from it and clusters is reset to it at the end.
            var lstclustercopy = clusters.ToList();
            // The first round runs with no applied conditions, so every cluster is evaluated
            // against the bare sale.
            var lstclustervalue = Valuta(ref clusters, vendita, new List<ClusterValue>(), righeDaEscludere, articoliSostitutivi, buoniRiscossi);
            var clustertotali = new List<ClusterValue>();
            clustertotali.AddRange(lstclustervalue);
            int righeinpromo = 0;
            // Sale line numbers not yet covered by any evaluation; the rounds stop once this is
            // empty.
            List<int> numeririgavendita = vendita.Righe.Select(s => s.NumeroRiga).ToList();
            clustertotali.ForEach(f =>
            {
                numeririgavendita = numeririgavendita.Except(f.RigheVendita.Select(s => s.NumeroRiga)).ToList();
                righeinpromo += f.RigheVendita.Count();
            });
            if (logger != null) logger.Log($"Righe incluse in promozioni: {righeinpromo}");

            while (lstclustervalue.Count > 0 && numeririgavendita.Count > 0)
            {
                righeinpromo = 0;
                if (logger != null) logger.Log($"Clusters da valutare: {clusters.Count}");
                lstclustervalue = Valuta(ref clusters, vendita, clustertotali, righeDaEscludere, articoliSostitutivi, buoniRiscossi);
                clustertotali.AddRange(lstclustervalue);
                lstclustervalue.ForEach(f =>
                {
                    numeririgavendita = numeririgavendita.Except(f.RigheVendita.Select(s => s.NumeroRiga)).ToList();
                    righeinpromo += f.RigheVendita.Count();
                });
                if (logger != null) logger.Log($"Righe incluse in promozioni: {righeinpromo}");
            }
            // Evaluations of clusters with a positive minimum spend are grouped by promotion,
            // cluster id, cluster type and voucher code, so a cluster spread over several
            // evaluations is checked once as a whole. Gift groups come first, then the others,
            // each sorted by ascending minimum; a group's key is its first evaluation's cluster.
            var listaclustervalue = clustertotali.Where(c => c.Cluster is IMinimoSpesa && (c.Cluster as IMinimoSpesa).MinimoSpesa > 0 && c.Cluster is Omaggio)
                                                 .GroupBy(g => new { g.Cluster.PromozioneID, g.Cluster.Id, g.Cluster.Cluster, g.CodiceBuono })
                                                 .Select(s => new { Key = s.ToList()[0].Cluster, Values = s.ToList() })
                                                 .OrderBy(o => (o.Key as IMinimoSpesa).MinimoSpesa).ToList();
            var listaclustervaluealtri = clustertotali.Where(c => c.Cluster is IMinimoSpesa && (c.Cluster as IMinimoSpesa).MinimoSpesa > 0 && !(c.Cluster is Omaggio))
                                                      .GroupBy(g => new { g.Cluster.PromozioneID, g.Cluster.Id, g.Cluster.Cluster, g.CodiceBuono })
                                                      .Select(s => new { Key = s.ToList()[0].Cluster, Values = s.ToList() })
                                                      .OrderBy(o => (o.Key as IMinimoSpesa).MinimoSpesa).ToList();
            // The gift and non-gift groups are joined into one ordered list, which the forward
            // pass below walks.
            listaclustervalue.AddRange(listaclustervaluealtri);
            // The reverse pass walks a reversed copy: non-gift groups from the highest minimum
            // down, then gift groups from the highest down. It stops at the first group that meets
            // its minimum, or right after the first restart.
            var listafinale = listaclustervalue.ToList();
            listafinale.Reverse();
            foreach (var lc in listafinale)
            {
                var clusterscoinvolti = (lc.Key as IMinimoSpesa);
                // The other evaluations are everything in clustertotali except this group's own.
                var clustervaluecorrente = clustertotali.Except(lc.Values).ToList();
                // Weight of the group's document-level evaluations (positive Peso, no sale lines),
                // handed to GetTotaliValutabili together with the other evaluations, the group's
                // own and the starting minimum.
                var pesocruciale = lc.Values.Where(w => w.Peso > 0 && w.RigheVendita.Count == 0).Sum(s => s.Peso);
                var totcorrenti = ValidatorHelper.GetTotaliValutabili(vendita, clustervaluecorrente, lc.Values, minimoIniziale, pesocruciale, lc.Values[0].RigheEscluseMinimo);
                // A group fails when the amount counted toward its minimum is below MinimoSpesa,
                // its quantity is below QtaMinimoPezzi, or the counted amount is negative.
                if ((totcorrenti.ImportoMinimo < clusterscoinvolti.MinimoSpesa || totcorrenti.Qta < clusterscoinvolti.QtaMinimoPezzi) || totcorrenti.Importo < 0)
                {
                    var listatemp = new List<VenditaRigaItem>();
                    lc.Values.ForEach(f => listatemp.AddRange(f.RigheVendita));
                    // On failure with sale lines, the group's cheapest line by TotaleIniziale is
                    // excluded for this cluster, and the whole evaluation restarts from the full
                    // snapshot with the grown exclusions; its result replaces clustertotali.
                    // Example: lines totalling 4 and 9 exclude the 4. Each restart increases the
                    // exclusions by one line.
                    if (listatemp.Count > 0)
                    {
                        if (righeDaEscludere.ContainsKey(lc.Key))
                            righeDaEscludere[lc.Key].Add(listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga);
                        else
                            righeDaEscludere.Add(lc.Key, new List<int>() { listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga });
                        var listacluster2 = lstclustercopy.ToList();
                        if (logger != null) logger.Log("RIAVVIO LA VALUTAZIONE PER MANCATO MINIMO DA REVERSE");
                        clustertotali = ValutaRicorsivo(promovalide, ref listacluster2, vendita, righeDaEscludere, articoliSostitutivi, buoniRiscossi, minimoIniziale, sommaMinimo);
                        break;
                    }
                    else
                    {
                        // A failing group with only document-level evaluations has no line to
                        // exclude, so its evaluations are simply dropped.
                        foreach (var item in lc.Values)
                        {
                            clustertotali.Remove(item);
                        }
                    }
                }
                else
                {
                    // The first group that meets its minimum ends the reverse pass; groups with
                    // smaller minimums are left to the forward pass.
                    break;
                }
            }
            // The forward pass walks groups in ascending order. With sommaMinimo, each passing
            // group adds its minimum and its document-level weight to what the next group is
            // checked with. Example: starting minimum 0 and passing groups with minimums 20 and 30
            // make the third group start from 50.
            var progressivomin = minimoIniziale;
            decimal progressivospesa = 0;
            foreach (var lc in listaclustervalue)
            {
                var clusterscoinvolti = (lc.Key as IMinimoSpesa);
                // The other evaluations come from clustertotali as it stands, which a restart in
                // either pass may have replaced.
                var clustervaluecorrente = clustertotali.Except(lc.Values).ToList();
                var pesocruciale = lc.Values.Where(w => w.Peso > 0 && w.RigheVendita.Count == 0).Sum(s => s.Peso);
                var totcorrenti = ValidatorHelper.GetTotaliValutabili(vendita, clustervaluecorrente, lc.Values, progressivomin, progressivospesa + pesocruciale, lc.Values[0].RigheEscluseMinimo);
                if ((totcorrenti.ImportoMinimo < clusterscoinvolti.MinimoSpesa || totcorrenti.Qta < clusterscoinvolti.QtaMinimoPezzi) || totcorrenti.Importo < 0)
                {
                    var listatemp = new List<VenditaRigaItem>();
                    lc.Values.ForEach(f => listatemp.AddRange(f.RigheVendita));
                    if (listatemp.Count > 0)
                    {
                        if (righeDaEscludere.ContainsKey(lc.Key))
                            righeDaEscludere[lc.Key].Add(listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga);
                        else
                            righeDaEscludere.Add(lc.Key, new List<int>() { listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga });
                        // Unlike the reverse pass, the loop continues after a restart, checking
                        // the remaining groups, built before any restart, against the new
                        // clustertotali.
                        var listacluster2 = lstclustercopy.ToList();
                        if (logger != null) logger.Log("RIAVVIO LA VALUTAZIONE PER MANCATO MINIMO");
                        clustertotali = ValutaRicorsivo(promovalide, ref listacluster2, vendita, righeDaEscludere, articoliSostitutivi, buoniRiscossi, minimoIniziale, sommaMinimo);
                    }
                    else
                    {
                        foreach (var item in lc.Values)
                        {
                            clustertotali.Remove(item);
                        }
                    }
                }
                else
                {
                    // Without sommaMinimo, as for voucher issue, every group is checked against
                    // minimoIniziale alone and nothing is carried forward.
                    if (sommaMinimo)
                    {
                        progressivospesa = progressivospesa + lc.Values.Where(w => w.Peso > 0 && w.RigheVendita.Count == 0).Sum(s => s.Peso);
                        progressivomin = progressivomin + clusterscoinvolti.MinimoSpesa;
                    }
                }
            }
            // The caller's list is reset to the clusters it held before the first Valuta round
            // narrowed it, so restarts and later calls start from the same full set.
            clusters = lstclustercopy;
            return clustertotali;
        }
        /// <summary>
        /// Runs one round: each cluster's validator is run against the sale, given the evaluations
        /// already applied and the lines excluded for that cluster. The results are numbered, each
        /// records the lines it claims, and RisolviConflitti keeps a non-overlapping set. Redeemed
        /// vouchers are then evaluated and appended without conflict resolution. clusters is
        /// replaced by the distinct clusters that produced any evaluation.
        /// </summary>
        private List<ClusterValue> Valuta(ref List<ClusterEntityBase> clusters, VenditaContract vendita, List<ClusterValue> condizioniGlobaliApplicate, Dictionary<ClusterEntityBase, List<int>> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, List<BuonoRiscosso> buoniRiscossi)
        {
            List<ClusterValue> valutazionivalide = new List<ClusterValue>();
            List<ClusterValue> valutazioniconflitto = new List<ClusterValue>();
            for (int i = 0; i < clusters.Count; i++)
            {
                ClusterEntityBase cluster = clusters[i];
                var righedaescludere = new List<int>();
                // A cluster without an entry gets an empty list; one with an entry gets the
                // dictionary's own list, including lines ValutaRicorsivo added for it.
                if (righeDaEscludere.ContainsKey(cluster)) righedaescludere = righeDaEscludere[cluster];
                // Dispatch follows the cluster's type flag and casts the object to the matching
                // entity; a type with no case, or an empty one such as BuonoRiscosso, produces no
                // evaluation.
                switch (cluster.Cluster)
                {
                    case ClusterPromozioneEnum.Sconti:
                        {
                            var res = ScontiValidator.Validate(cluster as Sconto, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f =>
                            {
                                // The priority was stored as a boxed short from promo.Priorita,
                                // defaulting to 1000. The cast to short keeps it as the secondary
                                // sort key in GetBestChoice, where a lower value wins.
                                f.Priorita = (short)cluster.CampiUtente[PRIORITA];
                                f.ClusterPotenziali.ForEach(p => p.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            });
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.Prezzo:
                        {
                            // Prices also receive the evaluations earlier clusters produced in
                            // this same round, so for them the order of the cluster list matters.
                            var res = PrezziValidator.Validate(cluster as Prezzo, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger, valutazioniconflitto);
                            res.ForEach(f =>
                            {
                                f.Priorita = (short)cluster.CampiUtente[PRIORITA];
                                f.ClusterPotenziali.ForEach(p => p.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            });
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.Omaggio:
                        {
                            var res = OmaggiValidator.Validate(cluster as Omaggio, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            // Only discounts and prices also stamp the priority on their
                            // potentials; the other types stamp it on the evaluations alone.
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.Combinata:
                        {
                            var res = CombinateValidator.Validate(cluster as Combinata, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.Fidelity:
                        {
                            var res = FidelityValidator.Validate(cluster as Fidelity, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.FidelityProdotto:
                        {
                            var res = FidelityProdottoValidator.Validate(cluster as FidelityProdotto, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.Buono:
                        {
                            var res = BuoniScontoValidator.Validate(cluster as Buono, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                    case ClusterPromozioneEnum.BuonoRiscosso:
                        break;
                    case ClusterPromozioneEnum.UltraPersonalizzata:
                        {
                            var res = UPValidator.Validate(cluster as UltraPersonalizzata, vendita, condizioniGlobaliApplicate, righedaescludere, articoliSostitutivi, logger);
                            res.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
                            valutazioniconflitto.AddRange(res);
                        }
                        break;
                }
            }
            // Every evaluation and each of its potentials gets a distinct ushort id from 1 in list
            // order, potentials right after their parent. Example: A with two potentials, then B,
            // gives A=1, its potentials 2 and 3, and B=4.
            ushort idcounter;
            if (valutazioniconflitto.Count() > 0)
            {
                idcounter = 1;
                foreach (var item in valutazioniconflitto)
                {
                    item.Id = idcounter;
                    idcounter++;
                    foreach (var pot in item.ClusterPotenziali)
                    {
                        pot.Id = idcounter;
                        idcounter++;
                    }
                }
                // Per-line marks are rebuilt from scratch each round, so claims from an earlier
                // round do not linger.
                vendita.Righe.ForEach(f => f.PromoEvaluation = 0);
                vendita.Righe.ForEach(f => f.ClustersValueId.Clear());
                foreach (ClusterValue cluster in valutazioniconflitto)
                {
                    // Only evaluations flagged BestChoice, and their potentials, claim sale lines;
                    // the others appear in no claimant list and reach the result through
                    // RisolviConflitti's leftover step.
                    if (cluster.BestChoice)
                    {
                        var numeririga = cluster.RigheVendita.Select(s => s.NumeroRiga).ToList();
                        vendita.Righe.Where(w => numeririga.Contains(w.NumeroRiga)).ToList().ForEach(f => f.ClustersValueId.Add(cluster.Id));
                        foreach (var item in cluster.ClusterPotenziali)
                        {
                            // Potentials get their ComparerValue before their parent, which takes
                            // the next value after them.
                            item.ComparerValue = comparer++;
                            numeririga = item.RigheVendita.Select(s => s.NumeroRiga).ToList();
                            vendita.Righe.Where(w => numeririga.Contains(w.NumeroRiga)).ToList().ForEach(f => f.ClustersValueId.Add(item.Id));
                        }
                    }
                    cluster.ComparerValue = comparer++;
                }
                // Each claimed line contributes its list of claimant ids. Distinct compares these
                // lists by reference, so lines merge only when they share the same list object.
                valutazionivalide = RisolviConflitti(valutazioniconflitto, vendita.Righe.Where(w => w.ClustersValueId.Count > 0).Select(s => s.ClustersValueId).Distinct().ToList(), null);
                // Later rounds re-run only clusters that produced something in this round; when
                // nothing was produced, clusters is left as it was.
                clusters = valutazioniconflitto.Select(s => s.Cluster).Distinct().ToList();
            }
            // Redemptions are evaluated in every round against the same applied conditions, each
            // result taking the next ComparerValue. Manual vouchers are validated without an
            // excluded-lines list or logger.
            if (buoniRiscossi.Count > 0)
            {
                List<ClusterValue> valutazioniriscossione = new List<ClusterValue>();
                foreach (var item in buoniRiscossi)
                {
                    var righedaescludere = new List<int>();
                    if (righeDaEscludere.ContainsKey(item.Cluster)) righedaescludere = righeDaEscludere[item.Cluster];
                    switch (item.Cluster.Cluster)
                    {
                        case ClusterPromozioneEnum.Buono:
                            {
                                var res = BuoniScontoValidator.ValidateRiscossione(item.Cluster as Buono, vendita, item.Buono, condizioniGlobaliApplicate, righedaescludere, logger);
                                res.ForEach(f => f.Priorita = (short)item.Cluster.CampiUtente[PRIORITA]);
                                valutazioniriscossione.AddRange(res);
                            }
                            break;
                        case ClusterPromozioneEnum.BuoniScontoManuali:
                            {
                                var res = BuoniManualiValidator.ValidateRiscossione(item.Cluster as BuoniScontoManuali, vendita, item.Buono, condizioniGlobaliApplicate);
                                res.ForEach(f => f.Priorita = (short)item.Cluster.CampiUtente[PRIORITA]);
                                valutazioniriscossione.AddRange(res);
                            }
                            break;
                    }
                }
                valutazioniriscossione.ForEach(f => f.ComparerValue = comparer++);
                valutazionivalide.AddRange(valutazioniriscossione);
            }
            return valutazionivalide;
        }
        /// <summary>
        /// Maps the chosen evaluations to result rows; one evaluation can yield several kinds of
        /// row. Each row's promotion is looked up in promovalide by id with SingleOrDefault, so it
        /// must be there exactly once: a duplicate makes SingleOrDefault throw, and a missing one
        /// makes reading Codice throw.
        /// </summary>
        private ValidatorResult ClusterValueToValidatorResult(List<ClusterValue> clustersValue, List<Promozione> promovalide, List<ClusterEntityBase> clusters)
        {
            var result = new ValidatorResult();
            foreach (ClusterValue cluster in clustersValue)
            {
                // Positive weight spread over sale lines gives one row per line, copying the
                // line's price, discounts and total as they stand on the sale.
                if (cluster.Peso > 0 && cluster.RigheVendita.Count > 0)
                {
                    foreach (VenditaRigaItem riga in cluster.RigheVendita)
                    {
                        var r = new RigaResult();
                        r.Cluster = cluster.Cluster.Cluster;
                        r.ClusterId = cluster.Cluster.Id;
                        r.CodiceArticolo = riga.CodiceArticolo;
                        r.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                        r.NumeroRiga = riga.NumeroRiga;
                        r.PrezzoVendita = riga.PrezzoUnitario;
                        r.ScontoPercentuale = riga.ScontoPercentuale;
                        r.ScontoValore = riga.ScontoValore;
                        r.ScontoMerce = riga.ScontoMerce;
                        r.PromozioneID = cluster.Cluster.PromozioneID;
                        r.Gruppo = riga.Gruppo;
                        r.Totale = riga.Totale;
                        r.CodiceBuono = riga.CodiceBuono;
                        result.Righe.Add(r);
                    }
                }
                // Positive weight with no lines is a document-level discount worth the whole Peso;
                // its percentage is set to 0.
                if (cluster.Peso > 0 && cluster.RigheVendita.Count == 0)
                {
                    var d = new DocumentoResult();
                    d.Cluster = cluster.Cluster.Cluster;
                    d.ClusterId = cluster.Cluster.Id;
                    d.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                    d.PromozioneID = cluster.Cluster.PromozioneID;
                    d.ScontoPercentuale = 0;
                    d.ScontoValore = cluster.Peso;
                    d.CodiceBuono = cluster.CodiceBuono;
                    result.Documento.Add(d);
                }
                // A gift quantity needs the cluster to be an Omaggio, because the cast throws for
                // any other type.
                if (cluster.Omaggi > 0)
                {
                    var om = (Omaggio)cluster.Cluster;
                    var o = new OmaggioResult();
                    o.Cluster = cluster.Cluster.Cluster;
                    o.ClusterId = cluster.Cluster.Id;
                    o.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                    o.PromozioneID = cluster.Cluster.PromozioneID;
                    o.ArticoliTarget = om.ArticoliTarget;
                    o.Qta = cluster.Omaggi;
                    o.ArticoloContributo = om.ExtCodiceArticoloContributo;
                    o.Contributo = om.Contributo;
                    o.NoAltriOmaggi = om.NoAltriOmaggi;
                    result.Omaggi.Add(o);
                }
                if (cluster.BuoniSconto.Count > 0)
                {

                    // One issued-voucher row per voucher item, carrying its validity dates and
                    // usage minimum.
                    foreach (BuonoScontoItem item in cluster.BuoniSconto)
                    {
                        BuonoScontoResult buono = new BuonoScontoResult();
                        buono.Cluster = cluster.Cluster.Cluster;
                        buono.ClusterId = cluster.Cluster.Id;
                        buono.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                        buono.PromozioneID = cluster.Cluster.PromozioneID;
                        buono.ScontoPercentuale = item.ScontoPercentuale;
                        buono.ScontoValore = item.ScontoValore;
                        buono.DataInizioValidita = item.DataInizioValidita;
                        buono.DataFineValidita = item.DataFineValidita;
                        buono.MinimoSpesaUtilizzo = item.MinimoSpesaUtilizzo;
                        result.BuoniSconto.Add(buono);
                    }
                }
                // Product-level points give one fidelity row per evaluation, with one entry per
                // product item whose amount is that sale line's current total.
                if(cluster.FidelityProdotto.Count > 0)
                {
                    var r = new FidelityResult();
                    r.Cluster = cluster.Cluster.Cluster;
                    r.ClusterId = cluster.Cluster.Id;
                    r.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                    r.PromozioneID = cluster.Cluster.PromozioneID;
                    r.BestChoice = cluster.BestChoice;
                    r.Punti = cluster.PuntiFidelity;
                    r.Moltiplicatore = cluster.MoltiplicatorePuntiFidelity;
                    foreach(FidelityProdottoItem item in cluster.FidelityProdotto)
                    {
                        var fr = new FidelityProdottoResult();
                        fr.CodiceArticolo= item.CodiceArticolo;
                        fr.NumeroRiga = item.NumeroRiga;
                        fr.Importo = item.RigaContract.Totale;
                        r.Righe.Add(fr);
                    }
                    result.PuntiFidelity.Add(r);
                }
                // Without product items, points or a multiplier give a document-level fidelity row
                // that also carries PuntiSuDocumento.
                if (cluster.FidelityProdotto.Count == 0 && (cluster.MoltiplicatorePuntiFidelity > 0 || cluster.PuntiFidelity > 0))
                {
                    var r = new FidelityResult();
                    r.Cluster = cluster.Cluster.Cluster;
                    r.ClusterId = cluster.Cluster.Id;
                    r.CodicePromo = promovalide.Where(s => s.Id == cluster.Cluster.PromozioneID).SingleOrDefault().Codice;
                    r.PromozioneID = cluster.Cluster.PromozioneID;
                    r.BestChoice = cluster.BestChoice;
                    r.Punti = cluster.PuntiFidelity;
                    r.Moltiplicatore = cluster.MoltiplicatorePuntiFidelity;
                    r.PuntiSuDocumento = cluster.PuntiSuDocumento;
                    result.PuntiFidelity.Add(r);
                }
            }
            // MinimoImportoVendita sums MinimoSpesa over the clusters in the given list that
            // produced a line, document or gift row, matched by type, id and promotion. Example:
            // two applied clusters with minimums 20 and 30 give 50. Issued vouchers and fidelity
            // rows do not count toward it.
            foreach (ClusterEntityBase cluster in clusters)
            {
                if (cluster is IMinimoSpesa && (result.Documento.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID) ||
                                                result.Righe.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID) ||
                                                result.Omaggi.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID)))
                    result.MinimoImportoVendita += (cluster as IMinimoSpesa).MinimoSpesa;
            }
            return result;
        }        
        /// <summary>
        /// Picks evaluations that never share a sale line. bitFlags holds, per claimed line, the
        /// ids of the evaluations claiming it, and lines with fewer claimants are settled first.
        /// resultPrevious holds evaluations chosen by earlier calls, whose lines a promoted
        /// potential must not reuse. The method calls itself for multi-line winners and for a
        /// second pass over potentials and held-back winners.
        /// </summary>
        private List<ClusterValue> RisolviConflitti(List<ClusterValue> clusters, List<List<ushort>> bitFlags, List<ClusterValue> resultPrevious)
        {
            var valutazioniArticoliSenzaConflitti = new List<ClusterValue>();
            var valutazioniarticolisenzabestchoice = new List<ClusterValue>();
            cicliconflitti++;
            if (logger != null) logger.Log($"***RisolviConflitti Ciclo: {cicli} - Cicli conflitti: {cicliconflitti}");
            var msglog = new StringBuilder();
            // With one evaluation there is nothing to resolve, so it is returned without any of
            // the checks below.
            if (clusters.Count == 0) return new List<ClusterValue>();
            else if (clusters.Count == 1) return clusters;
            else
            {
                var listatemp = new List<ClusterValue>();
                // Claimant lists are sorted by length, ascending; List.Sort is not stable, so
                // lines with the same count may come in any order.
                bitFlags.Sort((x, y) => ListOfShortComparison(x, y));
                foreach (var bitflag in bitFlags)
                {
                    // When the pool runs dry, the list chosen so far is returned at once, skipping
                    // the leftover step and the second pass.
                    if (clusters.Count == 0)
                    {
                        return listatemp;
                    }
                    else if (listatemp.Select(s => s.Id).Intersect(bitflag).Count() > 0)
                    {
                        continue;
                    }
                    else if (bitflag.Count > 1)
                    {
                        // Only claimants still in the pool take part; if none remain, the line is
                        // skipped.
                        var clusterinconflitto = SplitClusters(clusters, bitflag);
                        if (clusterinconflitto.Count == 0) continue;
                        var clustervaluelistatemp = listatemp.Select(s => s.Id).ToList();
                        var clustervalueinconflitto = clusterinconflitto.Select(s => s.Id).ToList();
                        if (clustervaluelistatemp.Intersect(clustervalueinconflitto).ToList().Count > 0) continue;
                        // GetBestChoice picks the line's winner among the remaining claimants.
                        var bestchoice = GetBestChoice(clusterinconflitto);
                        var addtolist = new List<ClusterValue>();
                        if (bestchoice.RigheVendita.Count() > 1)
                        {
                            var bitFlags2 = new List<List<ushort>>();
                            foreach (var s in bestchoice.RigheVendita)
                            {
                                if (s.RigaContract.ClustersValueId.Count > 1)
                                    bitFlags2.Add(s.RigaContract.ClustersValueId.Except(new List<ushort>() { bestchoice.Id }).ToList());
                            }
                            bitFlags2 = bitFlags2.Distinct().ToList();
                            var numeririga = bestchoice.RigheVendita.Select(s => s.NumeroRiga).ToList();
                            var cluster = clusters.Where(w => w.Id != bestchoice.Id && w.RigheVendita.Select(s => s.NumeroRiga).Intersect(numeririga).Count() > 0).ToList();
                            var clusterfinale = RisolviConflitti(cluster, bitFlags2, listatemp);
                            var pesoclusterconflitto = clusterfinale.Sum(s => s.Peso);
                            var arttoremove = new List<VenditaRigaItem>();
                            // Only a strictly greater total replaces the winner; on equal weight
                            // the winner stays.
                            if (pesoclusterconflitto > bestchoice.Peso)
                            {
                                addtolist.AddRange(clusterfinale);
                            }
                            else
                            {
                                // When the winner stays, each rival that had potentials hands its
                                // first sale line to the winner's RighePotenziali, which Validate
                                // later uses to try alternatives.
                                foreach (var cl in cluster)
                                {
                                    if (cl.RighePotenziali.Count > 0)
                                    {
                                        bestchoice.RighePotenziali.Add(cl.RigheVendita[0].RigaContract);
                                    }
                                }
                                addtolist.Add(bestchoice);
                            }
                            // Every evaluation that touches any line of the clashing set, or of
                            // what was chosen, is removed from the pool, so those lines cannot be
                            // assigned twice later in this loop.
                            clusterinconflitto.ForEach(f => arttoremove.AddRange(f.RigheVendita));
                            addtolist.ForEach(f => arttoremove.AddRange(f.RigheVendita));
                            foreach (var item in arttoremove)
                            {
                                var cl = clusters.Where(w => w.RigheVendita.Any(a => a.NumeroRiga.Equals(item.NumeroRiga))).ToList();
                                clusters = clusters.Except(cl).ToList();
                            }
                        }
                        else
                        {
                            // A single-line winner is held back, not added, when another pooled
                            // evaluation has a potential on the same line; it goes to
                            // valutazioniarticolisenzabestchoice and is reconsidered after the
                            // main loop.
                            var bestchoicebreak = true; 
                            var potenziali = clusters.Except(listatemp).Except(new List<ClusterValue> { bestchoice });
                            foreach (var potenziale in potenziali)
                            {
                                if (potenziale.ClusterPotenziali.Any(a => a.RigheVendita.Select(s => s.NumeroRiga).Contains(bestchoice.RigheVendita[0].NumeroRiga)))
                                {
                                    valutazioniarticolisenzabestchoice.Add(bestchoice);
                                    bestchoicebreak = false;
                                    break;
                                }
                            }
                            if(bestchoicebreak)
                            addtolist.Add(bestchoice);
                        }
                        // Losers leave the pool. For each loser with potentials, at most one
                        // potential is promoted: the first one not yet collected and, when
                        // resultPrevious is given, whose first line is not used there. It inherits
                        // the loser's other uncollected potentials, and every pooled evaluation on
                        // its first line is pulled out with it for the second pass.
                        var clusterperdenti = clusterinconflitto.Except(addtolist);
                        foreach (var item in clusterperdenti)
                        {
                            if (bestchoice.Id == item.Id) continue;
                            clusters = clusters.Except(new List<ClusterValue>() { item }).ToList();
                            if (item.ClusterPotenziali.Any())
                            {
                                foreach (var pot in item.ClusterPotenziali)
                                {
                                    if (!valutazioniArticoliSenzaConflitti.Any(a => a.Id == pot.Id))
                                    {
                                        if (resultPrevious != null)
                                        {
                                            if (resultPrevious.Any(a => a.RigheVendita.Any(b => b.NumeroRiga == pot.RigheVendita[0].NumeroRiga)))
                                            {
                                                continue;
                                            }
                                        }
                                        valutazioniArticoliSenzaConflitti.Add(pot);
                                        pot.ClusterPotenziali = item.ClusterPotenziali.Except(valutazioniArticoliSenzaConflitti).ToList();
                                        var potenziale = clusters.Where(w => w.RigheVendita.Any(a => a.NumeroRiga == pot.RigheVendita[0].NumeroRiga));
                                        clusters = clusters.Except(potenziale).ToList();
                                        valutazioniArticoliSenzaConflitti.AddRange(potenziale);
                                        break;
                                    }
                                }
                                // The loser keeps only the potentials that were not collected.
                                item.ClusterPotenziali = item.ClusterPotenziali.Except(valutazioniArticoliSenzaConflitti).ToList();
                            }
                        }
                        listatemp.AddRange(addtolist);
                    }
                    else
                    {
                        // A line with a single claimant: that evaluation is taken if it covers
                        // only this line, or if every line it covers has just one claimant. A
                        // multi-line evaluation with a shared line is left for that line's own
                        // entry.
                        var listaclustervalue = clusters.Where(w => w.Id == bitflag[0]).ToList();
                        foreach (var clu in listaclustervalue)
                        {
                            if (clu.RigheVendita.Count > 1)
                            {
                                if (clu.RigheVendita.All(a => a.RigaContract.ClustersValueId.Count == 1))
                                {
                                    if (logger != null)
                                    {
                                        msglog.Append($"{string.Join(",", clu.RigheVendita.Select(s => s.CodiceArticolo))} -> P: {clu.Cluster.CodicePromozione}, C: {clu.Cluster.ToString().Split('.').Last()}: {clu.Cluster.Id} - ");
                                    }
                                    listatemp.Add(clu);
                                }
                            }
                            else
                            {
                                if (logger != null)
                                {
                                    msglog.Append($"{string.Join(",", clu.RigheVendita.Select(s => s.CodiceArticolo))} -> P: {clu.Cluster.CodicePromozione}, C: {clu.Cluster.ToString().Split('.').Last()}: {clu.Cluster.Id} - ");
                                }
                                listatemp.Add(clu);
                            }
                        }
                    }
                }
                if (logger != null && msglog.Length > 0)
                {
                    logger.Log("Articoli senza conflitti: " + msglog?.ToString());
                }
                // Pooled evaluations never flagged BestChoice had no claimant entries, so they are
                // added here as they are.
                var listaconflittifinal = clusters.Where(w => w.BestChoice == false).ToList();
                if (listaconflittifinal.Count() > 0)
                {
                    msglog.Clear();
                    listaconflittifinal.ForEach(f =>
                    {
                        msglog.Append($"{string.Join(",", f.RigheVendita.Select(s => s.CodiceArticolo))} -> P: {f.Cluster.CodicePromozione}, C: {f.Cluster.ToString().Split('.').Last()}: {f.Cluster.Id} - ");
                    });
                    if (logger != null) logger.Log("Articoli senza BestChoice: " + msglog?.ToString());
                    listatemp.AddRange(listaconflittifinal);
                }
                // The second pass runs only when potentials were collected; otherwise the
                // held-back winners are simply added.
                if (valutazioniArticoliSenzaConflitti.Count > 0)
                {
                    var bitflagconflitti = new List<List<ushort>>();
                    var listasenzabestchoice = new List<ClusterValue>();
                    foreach (var conflitto in valutazioniArticoliSenzaConflitti)
                    {
                        // Second pass: potentials and evaluations whose lines are all still free,
                        // and held-back winners whose line is still free, are gathered, together
                        // with those lines' claimant lists. RisolviConflitti is then called again
                        // on them, with everything chosen so far passed as resultPrevious.
                        if (!listatemp.Any(a => a.RigheVendita.Any(b => conflitto.RigheVendita.Any(c => c.NumeroRiga == b.NumeroRiga))))
                        {
                            // A line's claimant list is added only for the first candidate
                            // starting on that line, so the same line is not listed twice.
                            if (!listasenzabestchoice.Any(a => a.RigheVendita.Any(b => b.NumeroRiga == conflitto.RigheVendita[0].NumeroRiga)))
                                bitflagconflitti.AddRange(conflitto.RigheVendita.Select(s => s.RigaContract.ClustersValueId).ToList());
                            listasenzabestchoice.Add(conflitto);
                        }
                    }
                    // Held-back winners whose line is still free join the second-pass candidates
                    // on the same terms.
                    foreach(var item in valutazioniarticolisenzabestchoice)
                    {
                        if (!listatemp.Any(a => a.RigheVendita.Any(b => b.NumeroRiga == item.RigheVendita[0].NumeroRiga)))
                        {
                            if (!listasenzabestchoice.Any(a => a.RigheVendita.Any(b => b.NumeroRiga == item.RigheVendita[0].NumeroRiga)))
                                bitflagconflitti.AddRange(item.RigheVendita.Select(s => s.RigaContract.ClustersValueId).ToList());
                            listasenzabestchoice.Add(item);
                        }
                    }
                    // The second-pass pool is what remains unchosen plus the collected candidates
                    // not already in it; everything chosen so far joins resultPrevious, so
                    // promoted potentials avoid those lines.
                    clusters = clusters.Except(listatemp).ToList();
                    clusters.AddRange(listasenzabestchoice.Except(clusters));
                    if (resultPrevious == null)
                        resultPrevious = listatemp.ToList();
                    else resultPrevious = resultPrevious.Concat(listatemp).ToList();
                    var clusterconflittifinal = RisolviConflitti(clusters, bitflagconflitti, resultPrevious);
                    listatemp.AddRange(clusterconflittifinal);
                }
                else
                {
                    // With nothing collected, the held-back winners are added without further
                    // checks.
                    listatemp.AddRange(valutazioniarticolisenzabestchoice);
                }
                return listatemp;
            }
            
        }
        /// <summary>
        /// Orders claimant lists by length only; lists of equal length compare as equal, whatever
        /// their ids.
        /// </summary>
        private int ListOfShortComparison(List<ushort> x, List<ushort> y)
        {
            if (x.Count > y.Count)
                return 1;
            if (x.Count < y.Count)
                return -1;
            return 0;
        }
        /// <summary>
        /// Returns the pool's evaluations whose id appears in clustersId, in pool order. The log
        /// line reads the first match's first sale line, so with a logger set that match must have
        /// at least one line.
        /// </summary>
        private List<ClusterValue> SplitClusters(List<ClusterValue> clusters, List<ushort> clustersId)
        {
            var msglog = new StringBuilder();
            var cluster = new List<ClusterValue>();
            foreach (var c in clusters)
            {
                if (clustersId.Contains(c.Id))
                {
                    cluster.Add(c);
                    if (logger != null)
                    {
                        var ctype = c.Cluster.ToString().Split('.').Last();
                        msglog.Append($"P: {c.Cluster.CodicePromozione}, C: {ctype} {c.Cluster.Id} - ");
                    }
                }
            }
            if (logger != null && cluster.Count > 0)
                logger.Log($"Clusters in conflitto per l'articolo {cluster[0].RigheVendita[0].CodiceArticolo}: {msglog?.ToString()}");
            return cluster;
        }
        /// <summary>
        /// When any claimant is a gift, the highest id wins; ids are unique within a round, so
        /// priority never decides, and the evaluation produced last in Valuta's order wins.
        /// Otherwise the highest Peso wins, then the lowest priority, and any remaining tie keeps
        /// list order because OrderBy is stable. Example: Peso 5 at priority 10 against Peso 5 at
        /// priority 3 picks the latter. An empty list yields null.
        /// </summary>
        private ClusterValue GetBestChoice(List<ClusterValue> conflitti)
        {
            if (conflitti.Any(a => a.Cluster is Omaggio))
                return conflitti.OrderByDescending(o => o.Id).ThenBy(t => t.Priorita).FirstOrDefault();
            else return conflitti.OrderByDescending(o => o.Peso).ThenBy(t => t.Priorita).FirstOrDefault();
        }
        /// <summary>
        /// Keeps the promotions that apply to this sale and compiles their article filters; returns
        /// a new list in input order.
        /// </summary>
        public List<Promozione> GetPromozioniValide(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, CanalePromozioneEnum canale)
        {
            var giornovendita = vendita.Data.DayOfWeek;
            var datavendita = vendita.Data.Date;
            var oravendita = vendita.Data.Hour;
            // Dates are compared by day: the sale's date without its time against DataInizio and
            // DataFine, both ends inclusive. The promotion's channel flags must include the sale
            // channel's bit.
            var promotmp = promozioni.Where(w => w.Attiva && w.DataInizio <= datavendita && w.DataFine >= datavendita && (w.Canali & canale) == canale);
            // Promotions for new customers apply only to sales marked as from a new customer; the
            // others apply to everyone.
            promotmp = promotmp.Where(w => (w.NuovoCliente == false || (vendita.NuovoCliente && w.NuovoCliente == true)));
            // The weekday flag must be set and the sale's whole hour must fall in that day's
            // window, both ends inclusive; missing bounds default to 0 and 24. Example: a sale at
            // 18:45 has hour 18 and falls in a 9 to 18 window, so the window's last hour counts in
            // full.
            switch (giornovendita)
            {
                case DayOfWeek.Sunday:
                    promotmp = promotmp.Where(w => w.Domenica == true && (w.DomenicaOraInizio ?? 0) <= oravendita && (w.DomenicaOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Monday:
                    promotmp = promotmp.Where(w => w.Lunedi == true && (w.LunediOraInizio ?? 0) <= oravendita && (w.LunediOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Tuesday:
                    promotmp = promotmp.Where(w => w.Martedi == true && (w.MartediOraInizio ?? 0) <= oravendita && (w.MartediOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Wednesday:
                    promotmp = promotmp.Where(w => w.Mercoledi == true && (w.MercolediOraInizio ?? 0) <= oravendita && (w.MercolediOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Thursday:
                    promotmp = promotmp.Where(w => w.Giovedi == true && (w.GiovediOraInizio ?? 0) <= oravendita && (w.GiovediOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Friday:
                    promotmp = promotmp.Where(w => w.Venerdi == true && (w.VenerdiOraInizio ?? 0) <= oravendita && (w.VenerdiOraFine ?? 24) >= oravendita);
                    break;
                case DayOfWeek.Saturday:
                    promotmp = promotmp.Where(w => w.Sabato == true && (w.SabatoOraInizio ?? 0) <= oravendita && (w.SabatoOraFine ?? 24) >= oravendita);
                    break;
            }
            var listapromovalide = new List<Promozione>();
            var listanegozi = new List<NegozioContract>();
            // The store filter runs as a LINQ query over a one-element list holding the store.
            // With no store, any promotion restricted by Negozi is rejected, while one with an
            // empty Negozi string applies everywhere.
            if (negozio != null)
                listanegozi.Add(negozio);
            var query = listanegozi.AsQueryable();
            foreach (var promo in promotmp)
            {
                bool negoziovalido = false;
                bool clusterfidelityvalido = false;
                if (!string.IsNullOrEmpty(promo.Negozi))
                {
                    if(negozio != null)
                    {
                        var listanegozischema = JsonConvert.DeserializeObject<FilterContract>(promo.Negozi);
                        Expression<Func<NegozioContract, bool>> whereClause = FilterHelper.BuildDynamicWhereClause<NegozioContract>(listanegozischema);
                        var result = query.Where(whereClause);
                        if (result.Count() > 0) negoziovalido = true;
                    }                    
                }
                else negoziovalido = true;

                // A promotion tied to fidelity groups needs one whose ExtIdClusterFidelity equals
                // the sale's ClusterFidelityID; a promotion with no groups passes.
                if (promo.ClustersFidelity.Count > 0)
                {
                    if(promo.ClustersFidelity.Any(a => a.ExtIdClusterFidelity ==  vendita.ClusterFidelityID))
                        clusterfidelityvalido = true;
                }
                else clusterfidelityvalido = true;

                if (negoziovalido && clusterfidelityvalido)
                {
                    // Compiling changes the promotion's clusters, so the same Promozione objects
                    // carry their compiled filters into later calls.
                    CompilaCondizioniArticolo(promo);
                    listapromovalide.Add(promo);
                }
            }
            return listapromovalide;
        }
        /// <summary>
        /// Turns the JSON article filters of discounts, prices, combined promotions and gifts into
        /// LINQ expressions stored in each cluster's CampiUtente under ARTICOLITARGET,
        /// ARTICOLICONDIZIONE and ARTICOLIESCLUSI. Vouchers, fidelity and ultra-personalized
        /// clusters are left as they are.
        /// </summary>
        public void CompilaCondizioniArticolo(Promozione promo)
        {
            if (promo.Sconti.Count > 0)
            {
                foreach (var sconto in promo.Sconti)
                {
                    // The first cluster of a kind that already carries any of the keys ends the
                    // loop for that whole kind, not just that cluster. Since ARTICOLIESCLUSI is
                    // always added for discounts, prices and gifts, after one run every such
                    // cluster has a key, and repeat calls add nothing twice.
                    if (sconto.CampiUtente.ContainsKey("ARTICOLITARGET") || sconto.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || sconto.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                    {
                        break;
                    }
                    if (!string.IsNullOrEmpty(sconto.ArticoliTarget))
                    {
                        // The target filter is compiled whenever its text is non-empty, even if it
                        // has no predicates.
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(sconto.ArticoliTarget);
                        Expression<Func<ArticoloContract, bool>> exparticolitarget = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                        sconto.CampiUtente.Add("ARTICOLITARGET", exparticolitarget);
                    }
                    if (!string.IsNullOrEmpty(sconto.ArticoliCondizione))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(sconto.ArticoliCondizione);
                        // A condition is stored only when it has predicates or a positive minimum
                        // condition quantity; an empty filter with no quantity leaves no key.
                        if (ftr.Predicates.Count > 0 || sconto.QtaMinimoCondizione > 0)
                        {
                            Expression<Func<ArticoloContract, bool>> exparticolicondizione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                            sconto.CampiUtente.Add("ARTICOLICONDIZIONE", exparticolicondizione);
                        }
                    }
                    // One expression per exclusion entry that has predicates; the list is stored
                    // even when it ends up empty.
                    var expressionlist = new List<Expression<Func<ArticoloContract, bool>>>();
                    foreach (var articoloescluso in sconto.ArticoliEsclusi)
                    {
                        if (!string.IsNullOrEmpty(articoloescluso.ArticoliEsclusi))
                        {
                            var ftr = JsonConvert.DeserializeObject<FilterContract>(articoloescluso.ArticoliEsclusi);
                            if (ftr.Predicates.Count > 0)
                            {
                                Expression<Func<ArticoloContract, bool>> exparticoloescluso = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                                expressionlist.Add(exparticoloescluso);
                            }
                        }
                    }
                    sconto.CampiUtente.Add("ARTICOLIESCLUSI", expressionlist);
                }
            }
            if (promo.Prezzi.Count > 0)
            {
                foreach (var prezzo in promo.Prezzi)
                {
                    // Prices follow the same rules as discounts: guard, target, condition, then
                    // the always-stored exclusion list.
                    if (prezzo.CampiUtente.ContainsKey("ARTICOLITARGET") || prezzo.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || prezzo.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                    {
                        break;
                    }
                    if (!string.IsNullOrEmpty(prezzo.ArticoliTarget))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(prezzo.ArticoliTarget);
                        Expression<Func<ArticoloContract, bool>> exparticolitarget = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                        prezzo.CampiUtente.Add("ARTICOLITARGET", exparticolitarget);
                    }
                    if (!string.IsNullOrEmpty(prezzo.ArticoliCondizione))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(prezzo.ArticoliCondizione);
                        if (ftr.Predicates.Count > 0 ||  prezzo.QtaMinimoCondizione > 0)
                        {
                            Expression<Func<ArticoloContract, bool>> exparticolicondizione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                            prezzo.CampiUtente.Add("ARTICOLICONDIZIONE", exparticolicondizione);
                        }
                    }
                    var expressionlist = new List<Expression<Func<ArticoloContract, bool>>>(); 
                    foreach (var articoloescluso in prezzo.ArticoliEsclusi)
                    {
                        if (!string.IsNullOrEmpty(articoloescluso.ArticoliEsclusi))
                        {
                            var ftr = JsonConvert.DeserializeObject<FilterContract>(articoloescluso.ArticoliEsclusi);
                            if (ftr.Predicates.Count > 0)
                            {
                                Expression<Func<ArticoloContract, bool>> exparticoloescluso = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                                expressionlist.Add(exparticoloescluso);
                            }
                        }
                    }
                    prezzo.CampiUtente.Add("ARTICOLIESCLUSI", expressionlist);
                }
            }
            if (promo.Combinate.Count > 0)
            {
                foreach (var combina in promo.Combinate)
                {
                    // Combined promotions only get a condition, so one without a condition never
                    // carries a key and does not trip the guard on later calls.
                    if (combina.CampiUtente.ContainsKey("ARTICOLITARGET") || combina.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || combina.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                    {
                        break;
                    }
                    if (!string.IsNullOrEmpty(combina.ArticoliCondizione))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(combina.ArticoliCondizione);
                        if (ftr.Predicates.Count > 0 || combina.QtaMinimoCondizione > 0)
                        {
                            Expression<Func<ArticoloContract, bool>> exparticolicondizione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                            combina.CampiUtente.Add("ARTICOLICONDIZIONE", exparticolicondizione);
                        }
                    }
                }
            }
            if (promo.Omaggi.Count > 0)
            {
                foreach (var omaggio in promo.Omaggi)
                {
                    // Gifts follow the discount rules, so their target, condition and exclusions
                    // are compiled the same way.
                    if (omaggio.CampiUtente.ContainsKey("ARTICOLITARGET") || omaggio.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || omaggio.CampiUtente.ContainsKey("ARTICOLICONDIZIONE"))
                    {
                        break;
                    }
                    if (!string.IsNullOrEmpty(omaggio.ArticoliTarget))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(omaggio.ArticoliTarget);
                        Expression<Func<ArticoloContract, bool>> exparticolitarget = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                        omaggio.CampiUtente.Add("ARTICOLITARGET", exparticolitarget);
                    }
                    if (!string.IsNullOrEmpty(omaggio.ArticoliCondizione))
                    {
                        var ftr = JsonConvert.DeserializeObject<FilterContract>(omaggio.ArticoliCondizione);
                        if (ftr.Predicates.Count > 0 || omaggio.QtaMinimoCondizione > 0)
                        {
                            Expression<Func<ArticoloContract, bool>> exparticolicondizione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                            omaggio.CampiUtente.Add("ARTICOLICONDIZIONE", exparticolicondizione);
                        }
                    }
                    var expressionlist = new List<Expression<Func<ArticoloContract, bool>>>();
                    foreach (var articoloescluso in omaggio.ArticoliEsclusi)
                    {
                        if (!string.IsNullOrEmpty(articoloescluso.ArticoliEsclusi))
                        {
                            var ftr = JsonConvert.DeserializeObject<FilterContract>(articoloescluso.ArticoliEsclusi);
                            if (ftr.Predicates.Count > 0)
                            {
                                Expression<Func<ArticoloContract, bool>> exparticoloescluso = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(ftr);
                                expressionlist.Add(exparticoloescluso);
                            }
                        }
                    }
                    omaggio.CampiUtente.Add("ARTICOLIESCLUSI", expressionlist);
                }
            }
        }
    }
}
