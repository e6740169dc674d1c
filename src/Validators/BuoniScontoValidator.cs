/*
 * Turns discount vouchers into cluster values at two points of a sale. Validate checks whether the
 * sale earns vouchers and builds the items to issue: one per fixed date range, or a chain of
 * NumeroBuoniDaEmettere items whose ranges follow one another. ValidateRiscossione prices a
 * voucher being redeemed. A percentage voucher gives one cluster per eligible line that applied
 * clusters have not already used. A value voucher gives a single cluster weighted by its value,
 * with the lines of excluded articles listed by number. Both return an empty list when the sale
 * does not pass the voucher's spending threshold.
 */
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Common.Utils;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Contracts.Responses;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoni;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    public class BuoniScontoValidator
    {
        /// <summary>
        /// Returns at most one cluster value, with its vouchers in BuoniSconto. It returns none if
        /// the voucher is already applied, the total is too low, or no line meets the issuing
        /// conditions.
        /// </summary>
        public static List<ClusterValue> Validate(Buono buono,
            VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate,
            List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, ILoggerValidator logger)
        {
            var clusterConfig = new List<ClusterValue>();

            if (righeGlobaliApplicate.Any(w => w.Cluster.PromozioneID == buono.PromozioneID
                                               && w.Cluster.Id == buono.Id && w.Cluster.Cluster == buono.Cluster))
                return clusterConfig;


            // The test is strict: a total of 50 against a minimum of 50 issues nothing.
            if (vendita.Totale <= buono.MinimoSpesaEmissione)
                return clusterConfig;

            // Only whether this list is empty matters here; the lines it returns are not attached
            // to the cluster.
            var righeValide = ValidatorHelper.GetRigheValide(buono, vendita.Righe, RegolaOrdinamentoArticoliEnum.MenoCaro, false,
                0, buono.ArticoliCondizioneEmissione, string.Empty, new List<string>().AsEnumerable(), buono.EscludiNovita, righeDaEscludere, articoliSostitutivi,logger);
          
            if (righeValide.Count() == 0)
                return clusterConfig;


            // The cluster is added to the result before its vouchers are filled in. It carries no
            // sale lines and no Peso, only the items in BuoniSconto.
            var clusterValues = new ClusterValue();
            clusterValues.BestChoice = false;
            clusterValues.Cluster = buono;
            clusterConfig.Add(clusterValues);
            if (buono.DateFisse)
            {
                foreach (var d in buono.BuonoDateFisse)
                {
                    var buonodascontrino = new BuonoScontoItem()
                    {
                        MinimoSpesaUtilizzo = buono.MinimoSpesaUtilizzo,
                    };

                    // A positive percentage takes precedence and the value is used only when it is
                    // not positive, so each item carries one kind of discount.
                    if (buono.ScontoPercentuale > 0)
                        buonodascontrino.ScontoPercentuale = buono.ScontoPercentuale;
                    else
                        buonodascontrino.ScontoValore = buono.Valore;

                    buonodascontrino.DataInizioValidita = d.DataInizioValidita;
                    buonodascontrino.DataFineValidita = d.DataFineValidita;
                    clusterValues.BuoniSconto.Add(buonodascontrino);
                }
            }
            else
            {
                // dataminimavalidita holds the day before the first voucher starts. With Giorno
                // and GiorniInizioValidita 3 it becomes today plus 2, so the first voucher starts
                // today plus 3. With a type not listed it stays today, so the first voucher starts
                // tomorrow.
                var dataminimavalidita = DateTime.Today;
                switch (buono.TipoInizioValidita)
                {
                    case TipoValiditaEnum.Giorno:
                        dataminimavalidita = dataminimavalidita.AddDays(buono.GiorniInizioValidita - 1);
                        break;
                    case TipoValiditaEnum.Settimana:
                        dataminimavalidita = DateHelper.LastDayOfWeek(dataminimavalidita);
                        break;
                    case TipoValiditaEnum.Mese:
                        dataminimavalidita = DateHelper.LastDayOfMonth(dataminimavalidita);
                        break;
                }


                for (int i = 0; i < buono.NumeroBuoniDaEmettere; i++)
                {
                    var buonodascontrino = new BuonoScontoItem()
                    {
                        MinimoSpesaUtilizzo = buono.MinimoSpesaUtilizzo,
                    };

                    if (buono.ScontoPercentuale > 0)
                        buonodascontrino.ScontoPercentuale = buono.ScontoPercentuale;
                    else
                        buonodascontrino.ScontoValore = buono.Valore;

                    buonodascontrino.DataInizioValidita = dataminimavalidita.AddDays(1);

                    switch (buono.TipoIntervalloValidita)
                    {
                        case TipoValiditaEnum.Giorno:
                            buonodascontrino.DataFineValidita = buonodascontrino.DataInizioValidita.AddDays(buono.GiorniIntervalloValidita);
                            break;
                        case TipoValiditaEnum.Settimana:
                            buonodascontrino.DataFineValidita = DateHelper.LastDayOfWeek(buonodascontrino.DataInizioValidita);
                            break;
                        case TipoValiditaEnum.Mese:
                            buonodascontrino.DataFineValidita = DateHelper.LastDayOfMonth(buonodascontrino.DataInizioValidita);
                            break;
                    }

                    // Each voucher starts the day after the previous one ends. With two vouchers,
                    // start Giorno 1 and interval Giorno 7, the first runs from today+1 to today+8
                    // and the second from today+9 to today+16.
                    dataminimavalidita = buonodascontrino.DataFineValidita;

                    clusterValues.BuoniSconto.Add(buonodascontrino);
                }
            }
            return clusterConfig;
        }


        /// <summary>
        /// The branch depends on the percentage of the voucher presented (sconto), not on the
        /// voucher definition. The duplicate check is made only in the value branch.
        /// </summary>
        public static List<ClusterValue> ValidateRiscossione(Buono buono, VenditaContract vendita, 
           BuonoValidoContract sconto, List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere, ILoggerValidator logger)
        {
            var clusterConfig = new List<ClusterValue>();

            // The test is strict here too: a total equal to MinimoSpesaUtilizzo redeems nothing.
            if (vendita.Totale <= buono.MinimoSpesaUtilizzo)
                return clusterConfig;

            if (sconto.ScontoPercentuale > 0)
            {
                // Eligibility uses the voucher's target articles and its redemption exclusions,
                // with no substitute articles.
                var righeValide = ValidatorHelper.GetRigheValide(buono, vendita.Righe, RegolaOrdinamentoArticoliEnum.MenoCaro, false,
                    0, "", buono.ArticoliTarget, buono.ArticoliEsclusiUtilizzo.Select((s) => s.ArticoliEsclusi).AsEnumerable(), buono.EscludiNovita,
                    righeDaEscludere, new List<ArticoloSostitutivoItem>(),logger);

                var numeririgausati = new List<int>();
                // Lines already used by any applied cluster are gathered so that they cannot be
                // discounted a second time.
                righeGlobaliApplicate.ForEach(f => numeririgausati.AddRange(f.RigheVendita.Select(s => s.NumeroRiga)));


                //elimino le righe gia selezionare nel cluster globale!!
                righeValide = righeValide.Where((w) => !numeririgausati.Contains(w.NumeroRiga)).ToList();
                // Each eligible line gets its own cluster, so the percentage becomes a separate
                // option for each line.
                foreach (var o in righeValide)
                {
                    var clusterValues = new ClusterValue();
                    clusterValues.Cluster = buono;
                    clusterConfig.Add(clusterValues);

                    VenditaRigaItem riga = new VenditaRigaItem()
                    {
                        TotaleIniziale = o.Totale,
                        NumeroRiga = o.NumeroRiga,
                        CodiceArticolo = o.CodiceArticolo,
                        Qta = o.Qta,
                        PrezzoUnitario = o.PrezzoUnitario,
                        ScontoValore = 0,
                        ScontoPercentuale = sconto.ScontoPercentuale,
                        RigaContract = o,
                        CodiceBuono = sconto.Codice
                    };

                    // PesoRiga, which is read just after this call, comes from this step.
                    ValidatorHelper.SetImportoRiga(ref riga, (decimal)sconto.ScontoPercentuale, o.Totale);

                    // When a line's weight is not above zero it is left out, and its cluster stays
                    // in the result with no lines and Peso 0.
                    if (riga.PesoRiga > 0)
                    {
                        clusterValues.RigheVendita.Add(riga);
                    }

                    clusterValues.Peso = clusterValues.RigheVendita.Sum(s => s.PesoRiga);
                }
            }
            else
            {
                if (righeGlobaliApplicate.Any(w => w.Cluster.PromozioneID == buono.PromozioneID
                    && w.Cluster.Id == buono.Id && w.Cluster.Cluster == buono.Cluster))
                    return clusterConfig;

                // Only the articles of Merce lines can be excluded.
                var articolimerce = vendita.Righe.Where(w => w.TipoRiga.Equals(TipoRigaVenditaEnum.Merce)).Select(s => s.Articolo).AsQueryable();
                var articolidaescludere = new List<ArticoloContract>();
                if (buono.EscludiNovita)
                    articolidaescludere.AddRange(articolimerce.Where((w) => w.Novita));

                // A list of expressions stored under this key replaces the voucher's JSON filters
                // entirely. The cast needs exactly that list type.
                if(buono.CampiUtente.ContainsKey("ARTICOLIESCLUSIRISC"))
                {
                    var articoliesclusiriscossione =(List<System.Linq.Expressions.Expression<Func<ArticoloContract, bool>>>) buono.CampiUtente["ARTICOLIESCLUSIRISC"];
                    foreach (System.Linq.Expressions.Expression<Func<ArticoloContract, bool>> whereclause in articoliesclusiriscossione)
                    {
                        articolidaescludere.AddRange(articolimerce.Where(whereclause));
                    }
                }
                else
                {
                    foreach (var buonoArticoliEsclusi in buono.ArticoliEsclusiUtilizzo)
                    {
                        if (!string.IsNullOrEmpty(buonoArticoliEsclusi.ArticoliEsclusi))
                        {
                            // Each non-empty exclusion is read as a JSON FilterContract, and one
                            // with no predicates excludes nothing.
                            var filterContract = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterContract>(buonoArticoliEsclusi.ArticoliEsclusi);
                            if (filterContract.Predicates.Count > 0)
                            {
                                var filterArticoliBuono = FilterHelper
                                    .BuildDynamicWhereClause<ArticoloContract>(filterContract);

                                articolidaescludere.AddRange(articolimerce.Where(filterArticoliBuono));
                            }
                        }
                    }
                }

                var clusterValues = new ClusterValue();
                clusterValues.Cluster = buono;
                clusterValues.BestChoice = false;
                clusterValues.CodiceBuono = sconto.Codice;
                // Excluded lines are not removed. Their line numbers are reported in
                // RigheEscluseMinimo.
                clusterValues.RigheEscluseMinimo = vendita.Righe.Where((w) => articolidaescludere.Contains(w.Articolo)).Select(s => s.NumeroRiga).ToList();

                // ScontoValore must have a value, because reading Value on an empty nullable
                // throws.
                clusterValues.Peso = sconto.ScontoValore.Value;
                clusterConfig.Add(clusterValues);
            }

            return clusterConfig;
        }
    }
}
