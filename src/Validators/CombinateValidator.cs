/*
 * Builds the clusters for a combination promotion, in which each target needs a set number of
 * units bought together. For each target it picks eligible lines that applied clusters and earlier
 * targets have not taken. The smallest number of full sets, capped by what the promotion still
 * allows, decides how many repetitions are made. A fixed combination total is first spread over
 * the targets that have no amount of their own. Each repetition then takes the next lines of every
 * target, discounted by percentage or priced to the target's amount, and its Peso is the sum of
 * its line weights.
 */
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.Common.Contracts.ERPData;
using TelnoVex.R1Engine.Common.Contracts.Requests;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterCombinate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelnoVex.R1Engine.PRM.Application.Validators
{
    /// <summary>
    /// Working state for one target: its eligible lines, its amount, and UltimoIndiceRiga, a cursor
    /// into Righe that starts at 0 and is shared by all repetitions.
    /// </summary>
    class CombinataItem
    {
        public CombinataArticoliTarget CombinataTarget { get; set; }
        public List<VenditaRigaContract> Righe { get; set; }
        public decimal Importo { get; set; }

        public int UltimoIndiceRiga { get; set; }
    }

    public static class CombinateValidator
    {
        public static List<ClusterValue> Validate(Combinata combinata, 
            VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, ILoggerValidator logger)
        {
            var clusterConfig = new List<ClusterValue>();

            // A combination with no targets gives nothing.
            if (combinata.CombinataRighe.Count == 0)
                return clusterConfig;

            // Here the minimum is inclusive, so a total equal to MinimoSpesa passes.
            if (vendita.Totale < combinata.MinimoSpesa)
                return clusterConfig;

            var qtaCorrenteCluster = righeGlobaliApplicate.Where(w => w.Cluster.PromozioneID == combinata.PromozioneID
                    && w.Cluster.Id == combinata.Id && w.Cluster.Cluster == combinata.Cluster).Count();

            // A QtaMassimoTarget of zero or less means a limit of 1000. For example, a maximum of
            // 3 with 2 clusters already applied leaves 1.
            var qtaResiduale = (combinata.QtaMassimoTarget > 0 ? (int)combinata.QtaMassimoTarget : 1000) - qtaCorrenteCluster;

            if (qtaResiduale <= 0)
                return clusterConfig;

            List<CombinataItem> uselist = new List<CombinataItem>();

            // Lines taken by earlier targets are collected here so that each line serves only one
            // target.
            var numeririgaprecedenti = new List<int>();

            var numeririgausati = new List<int>();

            righeGlobaliApplicate.ForEach(f => numeririgausati.AddRange(f.RigheVendita.Select(s => s.NumeroRiga)));

    
            foreach (var r in combinata.CombinataRighe)
            {
                var combinataItem = new CombinataItem();
                combinataItem.CombinataTarget = r;

                var righeValide = ValidatorHelper.GetRigheValide(combinata, vendita.Righe, RegolaOrdinamentoArticoliEnum.MenoCaro, false,
                combinata.QtaMinimoCondizione, combinata.ArticoliCondizione, r.ArticoliTarget, new List<string>(), false, righeDaEscludere, articoliSostitutivi, logger);

                righeValide = righeValide.Where((w) => !numeririgausati.Contains(w.NumeroRiga) && !numeririgaprecedenti.Contains(w.NumeroRiga)).ToList();

                // If any target cannot be filled even once, the whole combination gives nothing.
                if (righeValide.Count() == 0 || righeValide.Sum(s => s.Qta) < r.Qta)
                    return clusterConfig;

                // The repetition count is the smallest number of full sets across all targets.
                // Each set takes whole lines, so both the units and the lines must be enough.
                // Example: 5 units on 5 lines for a target of 2 gives 2 sets; one line of 2 units
                // gives none.
                qtaResiduale = (int)Math.Min(Math.Min(righeValide.Sum(s => s.Qta), righeValide.Count()) / r.Qta, qtaResiduale);

                combinataItem.Righe = righeValide.ToList();
                combinataItem.Importo = r.Importo;

                uselist.Add(combinataItem);
                numeririgaprecedenti.AddRange(righeValide.Select((s) => s.NumeroRiga).ToList());


            }

            // Targets that have their own amount keep it. The rest of the combination total is
            // spread over the targets without one, in proportion to their Qta.
            if (combinata.Importo > 0)
            {
                //distribuzione importo esatto
                decimal totaleimporto = combinata.Importo;
                decimal totaleraggruppateconimporto = uselist.Sum((w) => w.Importo);

                // If the targets' own amounts reach the combination total, totaleimporto is not
                // positive and nothing is spread.
                if(totaleraggruppateconimporto > 0)
                {
                    totaleimporto = combinata.Importo - totaleraggruppateconimporto;
                }


                var righecombinateSenzaImporto = uselist.Where((w) => w.Importo == 0).ToList();
                // With no target left without an amount, nothing is spread.
                if (totaleimporto > 0 && righecombinateSenzaImporto.Count > 0)
                {
                    // The price per unit is rounded to cents. For example, 10 spread over targets
                    // of Qta 1 and 2 gives 3.33, so the amounts are 3.33 and 6.66.
                    decimal importosingolariga = Math.Round(totaleimporto / righecombinateSenzaImporto.Sum((s) => s.CombinataTarget.Qta), 2);

                    righecombinateSenzaImporto.ForEach((f) => f.Importo = importosingolariga * f.CombinataTarget.Qta);

                    decimal totaleatteso = righecombinateSenzaImporto.Sum((s) => s.Importo);


                    decimal centesimi = totaleimporto - totaleatteso;


                    if (centesimi != 0)
                    {
                        // The last target takes the leftover, so in the example 6.66 becomes 6.67
                        // and the amounts add up to 10 exactly.
                        righecombinateSenzaImporto[righecombinateSenzaImporto.Count - 1].Importo += centesimi;
                    }
                }
            }


            // prendo le righe in ordine crescente di prezzo
            for (int i = 0; i < qtaResiduale; i++)
            {
                var clusterCombinate = new ClusterValue();
                clusterCombinate.Cluster = combinata;

                // A positive percentage discounts each chosen line. Otherwise the lines are priced
                // so that they add up to the target's amount.
                if (combinata.ScontoPercentuale > 0)
                {
                    foreach (var gruppoRighe in uselist)
                    {
                        for (int j = 0; j < gruppoRighe.CombinataTarget.Qta; j++)
                        {
                            // The cursor advances across repetitions, so repetition i takes the
                            // next cheapest unused lines. The repetition count keeps it within the
                            // list.
                            var item = gruppoRighe.Righe[gruppoRighe.UltimoIndiceRiga];
                            // Gruppo records the repetition number, starting at 1.
                            VenditaRigaItem riga = new VenditaRigaItem()
                            {
                                RigaContract = item,
                                TotaleIniziale = item.Totale,
                                NumeroRiga = item.NumeroRiga,
                                CodiceArticolo = item.CodiceArticolo,
                                Qta = item.Qta,
                                PrezzoUnitario = item.PrezzoUnitario,
                                ScontoPercentuale = combinata.ScontoPercentuale,
                                Gruppo = i + 1
                            };

                            ValidatorHelper.SetImportoRiga(ref riga, combinata.ScontoPercentuale, item.Totale);

                            clusterCombinate.RigheVendita.Add(riga);
                            gruppoRighe.UltimoIndiceRiga += 1;
                        }
                    }
                }
                else
                {
                    foreach (var gruppoRighe in uselist)
                    {
                        //divido l'importo del gruppo di righe per la qta presente
                        decimal importogruppo = gruppoRighe.Importo;
                        // For example, an amount of 10 over Qta 3 gives 3.33 for each line. The
                        // three lines total 9.99, and the last one becomes 3.34.
                        decimal importosingolariga = Math.Round((importogruppo / gruppoRighe.CombinataTarget.Qta), 2);

                        var gruppiRighe = new List<VenditaRigaItem>();
                        for (int j = 0; j < gruppoRighe.CombinataTarget.Qta; j++)
                        {
                            var item = gruppoRighe.Righe[gruppoRighe.UltimoIndiceRiga];

                            VenditaRigaItem riga = new VenditaRigaItem()
                            {
                                RigaContract = item,
                                TotaleIniziale = item.Totale,
                                NumeroRiga = item.NumeroRiga,
                                CodiceArticolo = item.CodiceArticolo,
                                Qta = item.Qta,
                                PrezzoUnitario = importosingolariga,
                                ScontoPercentuale = 0,
                                Gruppo = i + 1
                            };
                            // The percentage passed here is never positive, because this branch
                            // runs only when ScontoPercentuale is not above zero.
                            ValidatorHelper.SetImportoRiga(ref riga, combinata.ScontoPercentuale, item.Totale);

                            gruppiRighe.Add(riga);
                            gruppoRighe.UltimoIndiceRiga += 1;
                        }


                        decimal totaleatteso = gruppiRighe.Sum((s) => s.PrezzoUnitario);

                        decimal centesimi = importogruppo - totaleatteso;
                        if (centesimi != 0)
                        {
                            // The last line's total and weight are worked out again from its new
                            // price.
                            var ultimariga = gruppiRighe[gruppiRighe.Count - 1];
                            ultimariga.PrezzoUnitario = ultimariga.PrezzoUnitario + centesimi;
                            ValidatorHelper.SetImportoRiga(ref ultimariga, 0, ultimariga.TotaleIniziale);
                        }


                        clusterCombinate.RigheVendita.AddRange(gruppiRighe);
                    }
                }

                clusterConfig.Add(clusterCombinate);
            }

            // The weights are summed only after every line has been priced, the adjusted last
            // lines included.
            foreach (var c in clusterConfig)
            {
                c.Peso = c.RigheVendita.Sum(s => s.PesoRiga);
            }

            return clusterConfig;
        }
    }
}
