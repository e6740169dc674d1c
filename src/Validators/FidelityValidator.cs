/*
 * Decides whether a sale-level fidelity promotion grants points and returns at most one
 * ClusterValue describing them. After the minimum-spend and already-applied checks, it takes the
 * eligible lines from ValidatorHelper.GetRigheValide. It computes their value by subtracting every
 * other line from the sale total. It then converts that value into points, either a flat Punti or
 * Punti for each whole MultiploValore step. The result also carries the multiplier and a flag for
 * points granted on the document as a whole.
 */
using TelnoVex.R1Engine.Common.Contracts;
using TelnoVex.R1Engine.DSP.Contracts;
using TelnoVex.R1Engine.Enums;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities;
using TelnoVex.R1Engine.PRM.Entities.ClusterFidelity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelnoVex.R1Engine.PRM.Application.Validators;

public static class FidelityValidator
{
    public static List<ClusterValue> Validate(Fidelity fidelity, VenditaContract vendita, List<ClusterValue> righeGlobaliApplicate, List<int> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi,ILoggerValidator logger)
    {
        var risultato = new List<ClusterValue>();
        if (vendita.Totale < fidelity.MinimoSpesa)
            return risultato;

        if (righeGlobaliApplicate.Any(w => w.Cluster.PromozioneID == fidelity.PromozioneID && w.Cluster.Id == fidelity.Id && w.Cluster.Cluster == fidelity.Cluster))
            return risultato;

        var righeValide = ValidatorHelper.GetRigheValide(fidelity, vendita.Righe, RegolaOrdinamentoArticoliEnum.PiuEconomico, false, 0.0M, "", "",
            fidelity.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).AsEnumerable(), fidelity.EscludiNovita, righeDaEscludere, articoliSostitutivi,logger);

        var numeririgavalidi = righeValide.Select(s => s.NumeroRiga).ToList();

        // The sale total minus the lines that are not eligible; a total of 50 with one ineligible
        // line of 20 gives 30.
        var valore = vendita.Totale - vendita.Righe.Where(w => !numeririgavalidi.Contains(w.NumeroRiga)).Sum(s => s.Totale);

        var punti = fidelity.Punti;
        if (fidelity.MultiploValore.HasValue && fidelity.MultiploValore.Value > 0.0M)
        {
            //calcolo quanti punti ci stanno
            // esempio:
            // implementato punti 100 - multiplo 10 - spendo 25 euro -----> punti 200
            var multipli = Math.Truncate(valore / fidelity.MultiploValore.Value);

            // With a positive MultiploValore, spending less than one whole multiple produces no
            // result at all.
            if (!(multipli > 0.0M))
                return risultato;

            punti = multipli * fidelity.Punti;
        }

        var moltiplicatore = fidelity.Moltiplicatore.GetValueOrDefault();

        var puntisudocumento = false;
        // Set only when there is no nonzero multiple and no positive multiplier, so the flat Punti
        // cover the whole document.
        if ((!fidelity.MultiploValore.HasValue || fidelity.MultiploValore.Value == 0.0M) && moltiplicatore <= 0.0M)
            puntisudocumento = true;

        // A result is produced when points are positive, or when a positive multiplier applies and
        // at least one eligible line exists.
        if (punti > 0.0M || (moltiplicatore > 0.0M && righeValide.Count() > 0))
        {
            var cv = new ClusterValue();
            cv.PuntiFidelity = punti;
            cv.MoltiplicatorePuntiFidelity = moltiplicatore;
            cv.PuntiSuDocumento = puntisudocumento;
            cv.BestChoice = false;
            cv.Cluster = fidelity;
            cv.RigheEscluseMinimo = ValidatorHelper.GetArticoliDaEscludereMinimo(fidelity.EscludiNovita, vendita.Righe, fidelity.ArticoliEsclusi.Select(s => s.ArticoliEsclusi).ToList());
            risultato.Add(cv);
        }

        return risultato;
    }
}
