/*
 * Checks whether a product-based fidelity promotion applies to a sale and, if so, returns one
 * ClusterValue listing the qualifying lines and the points they earn. Validate first filters on
 * the sale total and on whether the same promotion cluster is already recorded in
 * righeGlobaliApplicate. It then takes the eligible lines from ValidatorHelper.GetRigheValide with
 * the PiuEconomico ordering rule and accumulates their quantities against the minimum and maximum
 * targets before building the result. An empty list means the promotion does not apply.
 */
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.DSP.Contracts;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterFidelity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelnoVex.R1Engine.PRM.Application.Validators;

public static class FidelityProdottoValidator
{
    public static List<ClusterValue> Validate(FidelityProdotto fidelity, VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi,ILoggerValidator logger)
    {
        var risultato = new List<ClusterValue>();

        // A sale whose total is below MinimoSpesa gets no result; a total exactly equal to it
        // passes.
        if (vendita.Totale < fidelity.MinimoSpesa)
            return risultato;

        // A cluster already applied with the same PromozioneID, Id and Cluster is not applied a
        // second time.
        if (righeGlobaliApplicate.Any(w => w.Cluster.PromozioneID == fidelity.PromozioneID && w.Cluster.Id == fidelity.Id && w.Cluster.Cluster == fidelity.Cluster))
            return risultato;

        var righeValide = ValidatorHelper.GetRigheValide(fidelity, vendita.Righe, RegolaOrdinamentoArticoliEnum.PiuEconomico, false, 0.0M, "", fidelity.ArticoliTarget,
            fidelity.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(), fidelity.EscludiNovita, righeDaEscludere, articoliSostitutivi,logger);

        var righeprecedentiapplicate = righeGlobaliApplicate.Where(w => w.Cluster.PromozioneID == fidelity.PromozioneID && w.Cluster.Id == fidelity.Id && w.Cluster.Cluster == fidelity.Cluster).ToList();
        var qtaapplicata = 0.0M;
        var countrigheapplicate = 0;
        righeprecedentiapplicate.ForEach(f =>
        {
            qtaapplicata += f.RigheVendita.Sum(s => s.Qta);
            countrigheapplicate += f.RigheVendita.Count;
        });


        // Requires at least one eligible line and enough total quantity; with QtaMinimoTarget 3
        // and eligible quantities 1 and 1, the result is empty.
        if (righeValide.Count() == 0 || (righeValide.Sum(s => s.Qta) + qtaapplicata) < fidelity.QtaMinimoTarget)
            return risultato;

        var fidelityprodotto = new List<FidelityProdottoItem>();
        var qtaCalcolata = qtaapplicata;
        foreach (var item in righeValide)
        {
            // Verifica se aggiungendo la riga corrente si supera il massimo
            if (fidelity.QtaMassimoTarget > 0.0M && (qtaCalcolata + item.Qta) > fidelity.QtaMassimoTarget)
                break; // Stop: non aggiungo questa riga e nemmeno le successive

            // Aggiungi la riga solo se rientra nel limite
            fidelityprodotto.Add(new FidelityProdottoItem()
            {
                NumeroRiga = item.NumeroRiga,
                RigaContract = item,
                CodiceArticolo = item.CodiceArticolo,
                Qta = item.Qta
            });

            // Aggiorna la quantità calcolata
            qtaCalcolata += item.Qta;
        }

        // Checked again because the maximum cap may have dropped lines; with maximum 4 and
        // quantities 3 then 2, only the first line is kept, so a minimum of 4 would now fail.
        if ((fidelityprodotto.Sum(s => s.Qta) + qtaapplicata) < fidelity.QtaMinimoTarget)
            return risultato;

        if (fidelityprodotto.Count() > 0)
        {
            var cv = new ClusterValue();
            cv.BestChoice = false;
            cv.Cluster = fidelity;
            cv.FidelityProdotto = fidelityprodotto;
            cv.RigheEscluseMinimo = ValidatorHelper.GetArticoliDaEscludereMinimo(fidelity.EscludiNovita, vendita.Righe, fidelity.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).ToList());
            cv.MoltiplicatorePuntiFidelity = fidelity.Moltiplicatore.GetValueOrDefault();
            // Points grow by fidelity.Punti once per kept line, not per unit, so two kept lines
            // with Punti 10 add 20.
            cv.FidelityProdotto.ForEach(f =>
            {
                cv.PuntiFidelity += fidelity.Punti;
            });
            risultato.Add(cv);
        }

        return risultato;
    }
}
