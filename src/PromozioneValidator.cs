  #region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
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

#endregion

namespace TelnoVex.R1Engine.PRM.Application
{
  public class PromozioneValidator
  {
    #region Initializers

    public PromozioneValidator(ILoggerValidator logger)
    {
      this.logger = logger;
    }

    #endregion

    #region Fields & Constants

    // Flags Enum Values
    private readonly ulong[] BitValues = new ulong[]
    {
      1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384,
      32768, 65536, 131072, 262144, 524288, 1048576, 2097152, 4194304, 8388608, 16777216, 33554432, 67108864, 134217728, 268435456, 536870912, 1073741824, 2147483648, 4294967296,
      8589934592, 17179869184, 34359738368, 68719476736, 137438953472, 274877906944, 549755813888, 1099511627776, 2199023255552, 4398046511104, 8796093022208, 17592186044416, 35184372088832, 70368744177664, 140737488355328, 281474976710656, 562949953421312, 1125899906842624, 2251799813685248,
      4503599627370496, 9007199254740992, 18014398509481984, 36028797018963968, 72057594037927936, 144115188075855872, 288230376151711744, 576460752303423488, 1152921504606846976, 2305843009213693952, 4611686018427387904, 9223372036854775808
    };

    // Sortable Values
    private int comparer = 0;
    private int cicli = 0;
    private int cicliconflitti = 0;
    private int ciclipotenziali = 0;

    // Logger
    private readonly ILoggerValidator logger = null;
    private const string PRIORITA = "PRIORITA";

    #endregion

    #region ValidateOmaggi

    // Parametro "vendita" contiene la tutti gli sconti di primo livello presenti a scontrino ed immessi dall'utente/cassiere
    // Parametro "promozioni" contiene tutte le promozioni abilitate all'utilizzo nel negozio/canale vendita

    // Metodo "ValidateOmaggi" restituisce una lista di "OmaggioResult" riguardante ai soli cluster omaggi validi
    public List<OmaggioResult> ValidateOmaggi(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, decimal minimoScontrino = 0)
    {

      if (logger != null) logger.Log("INIZIO VALIDAZIONE OMAGGI");

      // Azzero il valore sequenziale per la compilazione del matching value tra cluster
      comparer = 0;

      // Aggiorno le righe di vendita con i dati originari dal promomag in caso di swap articolo
      if (articoliSostitutivi.Count > 0)
      {
        // Lines replaced by a substitute item revert to the original item's code, prices and
        // total. The sale total is adjusted by the difference, so it stays equal to what the
        // original items would give. The sale object passed in is changed in place.
        vendita.Righe.ForEach(f =>
        {
          ArticoloSostitutivoItem swap = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
          if (swap != null)
          {
            vendita.Totale -= f.Totale;
            vendita.Totale += swap.TotaleArticoloOriginale;

            f.CodiceArticolo = swap.CodiceArticoloOriginale;
            f.Articolo = swap.ArticoloOriginale;
            f.PrezzoUnitario = swap.PrezzoUnitarioArticoloOriginale;
            f.PrezzoListino = swap.PrezzoListinoArticoloOriginale;
            f.Totale = swap.TotaleArticoloOriginale;
          }
        });
      }

      // Se la vendita non contiene righe scontabili
      if (!vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.SO) || a.TipoRiga.Equals(TipoRigaVenditaEnum.RS)))
        return new List<OmaggioResult>();

      // Canale di vendita
      CanalePromozioneEnum canaleEnum = CanalePromozioneEnum.CASSA;
      // Any channel not listed here stays CASSA.
      switch (vendita.Canale)
      {
        case CanaleEnum.N:
          canaleEnum = CanalePromozioneEnum.CASSA;
          break;
        case CanaleEnum.V:
          canaleEnum = CanalePromozioneEnum.ECOMMERCE;
          break;
        case CanaleEnum.W:
          canaleEnum = CanalePromozioneEnum.SELFSALE;
          break;
        case CanaleEnum.A:
          canaleEnum = CanalePromozioneEnum.APP;
          break;
      }

      // Ricavo le promozioni valide
      var promovalide = GetPromozioniValide(promozioni, vendita, negozio, canaleEnum);

      // Elenco dei cluster da analizzare
      var clusterstmp = new List<ClusterEntityBase>();

      //Non vi sono conflittualità tra i cluster omaggi inseriti nelle promozioni pertanto non è necessario ripetere la valutazione ricorsivamente
      foreach (Promozione promo in promovalide)
      {
        //Filtro la lista degli omaggi per esclusione del minimo spesa richiesto
        var clusterspromo = new List<ClusterEntityBase>(promo.Omaggi.Where(w => w.MinimoSpesa < vendita.Totale));
        clusterspromo.ForEach(f =>
        {
          // Any earlier PRIORITA value is removed before adding, because the same cluster instance
          // can come back in later calls and Add throws on a duplicate key.
          if (f.CampiUtente.ContainsKey(PRIORITA))
          {
            f.CampiUtente.Remove(PRIORITA);
          }
          // A promotion with no priority gets 1000. A lower number wins ties in GetBestChoice.
          f.CampiUtente.Add(PRIORITA, promo.Priorita != null ? promo.Priorita : 1000);
          f.CodicePromozione = promo.Codice;
        });
        clusterstmp.AddRange(clusterspromo);
      }

      var validationResult = new List<ClusterValue>();
      foreach (var item in clusterstmp)
      {
         // Gift clusters are each validated alone, without targets and with no cross-cluster
         // conflict resolution.
         validationResult.AddRange(OmaggiValidator.ValidateNoTarget(item as Omaggio, vendita, new List<ClusterValue>()));
      }

      if (logger != null) logger.Log("FINE VALIDAZIONE OMAGGI");

      return ClusterValueToValidatorResult(validationResult, promovalide, clusterstmp).Omaggi;
    }

    #endregion

    #region ValidateEmissioneBuoni

    // Parametro "vendita" contiene la tutti gli sconti di primo livello presenti a scontrino ed immessi dall'utente/cassiere
    // Parametro "promozioni" contiene tutte le promozioni abilitate all'utilizzo nel negozio/canale vendita

    // Metodo "ValidateEmissioneBuoni" restituisce una lista di "BuonoScontoResult" riguardante ai soli cluster Buoni validi
    public List<BuonoScontoResult> ValidateEmissioneBuoni(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, List<int> righeDaEscludere, decimal minimoScontrino = 0)
    {

      if (logger != null) logger.Log("INIZIO VALIDAZIONE EMISSIONE BUONI");

      // Azzero il valore sequenziale per la compilazione del matching value tra cluster
      comparer = 0;

      // Aggiorno le righe di vendita con i dati originari dal promomag in caso di swap articolo
      if (articoliSostitutivi.Count > 0)
      {
        vendita.Righe.ForEach(f =>
        {
          ArticoloSostitutivoItem swap = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
          if (swap != null)
          {
            vendita.Totale -= f.Totale;
            vendita.Totale += swap.TotaleArticoloOriginale;

            f.CodiceArticolo = swap.CodiceArticoloOriginale;
            f.Articolo = swap.ArticoloOriginale;
            f.PrezzoUnitario = swap.PrezzoUnitarioArticoloOriginale;
            f.PrezzoListino = swap.PrezzoListinoArticoloOriginale;
            f.Totale = swap.TotaleArticoloOriginale;
          }
        });
      }

      //Se la vendita non contiene righe scontabili
      if (!vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.SO)))
        return new List<BuonoScontoResult>();

      // Canale di vendita
      CanalePromozioneEnum canaleEnum = CanalePromozioneEnum.CASSA;
      switch (vendita.Canale)
      {
        case CanaleEnum.N:
          canaleEnum = CanalePromozioneEnum.CASSA;
          break;
        case CanaleEnum.V:
          canaleEnum = CanalePromozioneEnum.ECOMMERCE;
          break;
        case CanaleEnum.W:
          canaleEnum = CanalePromozioneEnum.SELFSALE;
          break;
        case CanaleEnum.A:
          canaleEnum = CanalePromozioneEnum.APP;
          break;
      }

      // Ricavo le promozioni valide
      var promovalide = GetPromozioniValide(promozioni, vendita, negozio, canaleEnum);

      //Costruisco la lista dei clusters validi
      var clusterstmp = new List<ClusterEntityBase>();
      foreach (Promozione promo in promovalide)
      {
        var clusterspromo = new List<ClusterEntityBase>(promo.Buoni.Where(w => w.MinimoSpesaEmissione < vendita.Totale));
        clusterspromo.ForEach(f =>
        {
          if (f.CampiUtente.ContainsKey(PRIORITA))
          {
            f.CampiUtente.Remove(PRIORITA);
          }
          f.CampiUtente.Add(PRIORITA, promo.Priorita != null ? promo.Priorita : 1000);
          var item = f as Buono;
          // For issuing, a voucher's minimum spend is its issue minimum. Redemption and Validate
          // switch it to the usage minimum, so the same instance changes value between calls.
          item.MinimoSpesa = item.MinimoSpesaEmissione;
          f.CodicePromozione = promo.Codice;
        });
        clusterstmp.AddRange(clusterspromo);
      }

      //Gestione delle righe da escludere dalla promozione, è valida negli step di validazione successivi
      var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
      // Each cluster gets its own copy of the exclusion list, so an exclusion added for one
      // cluster during recursion applies to it alone and the caller's list is left as it was.
      if (righeDaEscludere.Count > 0)
      {
        foreach (var item in clusterstmp)
        {
          righedaescludereincluster.Add(item, righeDaEscludere.ToList());
        }
      }

      if (logger != null) logger.Log("FINE VALIDAZIONE EMISSIONE BUONI");

      var buonivaliditmp = ValutaRicorsivo(promovalide, ref clusterstmp, vendita, righedaescludereincluster, articoliSostitutivi, new List<BuonoRiscosso>(), minimoScontrino, false);

      return ClusterValueToValidatorResult(buonivaliditmp, promovalide, clusterstmp).BuoniSconto;
    }

    #endregion

    #region ValidateRiscossioneBuoni

    // Parametro "vendita" contiene la tutti gli sconti di primo livello presenti a scontrino ed immessi dall'utente/cassiere
    // Parametro "promozioni" contiene tutte le promozioni abilitate all'utilizzo nel negozio/canale vendita

    // Metodo "ValidateRiscossioneBuoni" restituisce una lista di "BuonoScontoResult" riguardante ai soli cluster Buoni validi utilizzabili
    public List<DocumentoResult> ValidateRiscossioneBuoniValore(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<BuonoRiscosso> buoniRiscossi, decimal minimoScontrino = 0)
    {

      if (logger != null) logger.Log("INIZIO VALIDAZIONE RISCOSSIONE BUONI");

      // Azzero il valore sequenziale per la compilazione del matching value tra cluster
      comparer = 0;

      //Se la vendita non non ha importi
      if (vendita.Totale <= 0)
        return new List<DocumentoResult>();

      // Canale di vendita
      CanalePromozioneEnum canaleEnum = CanalePromozioneEnum.CASSA;
      switch (vendita.Canale)
      {
        case CanaleEnum.N:
          canaleEnum = CanalePromozioneEnum.CASSA;
          break;
        case CanaleEnum.V:
          canaleEnum = CanalePromozioneEnum.ECOMMERCE;
          break;
        case CanaleEnum.W:
          canaleEnum = CanalePromozioneEnum.SELFSALE;
          break;
        case CanaleEnum.A:
          canaleEnum = CanalePromozioneEnum.APP;
          break;
      }

      // Ricavo le promozioni valide
      var promo = GetPromozioniValide(promozioni, vendita, negozio, canaleEnum);

      //Costruisco la lista dei clusters validi
      var clusterstmp = new List<ClusterEntityBase>();

      // Redeemed vouchers bring their own cluster and promotion. A promotion missing from the
      // valid set is added anyway, so a voucher stays redeemable outside the promotion's date,
      // channel or store window.
      foreach (var item in buoniRiscossi)
      {
        //Gestito passaggio priorità
        if (item.Cluster.CampiUtente.ContainsKey(PRIORITA))
        {
          item.Cluster.CampiUtente.Remove(PRIORITA);
        }
        item.Cluster.CampiUtente.Add(PRIORITA, item.Promozione.Priorita != null ? item.Promozione.Priorita : 1000);

        //Valutazione di Buoni sconto ed emissione
        if (item.Cluster is Buono)
        {
          var buono = item.Cluster as Buono;
          buono.MinimoSpesa = buono.MinimoSpesaUtilizzo;
          // Se il minimo di utilizzo è inferiore al valore nominale del buono lo porto al valore nominale
          if (item.Buono.ScontoValore.HasValue && item.Buono.ScontoValore.Value > decimal.Zero && buono.MinimoSpesa < item.Buono.ScontoValore.Value) buono.MinimoSpesa = item.Buono.ScontoValore.Value;
        }

        //Aggiungo le sole promozioni valide
        if (!promo.Any(a => a.Id.Equals(item.Promozione.Id))) promo.Add(item.Promozione);
      }

      //Gestione delle righe da escludere dalla promozione, è valida negli step di validazione successivi
      var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();

      if (logger != null) logger.Log("FINE VALIDAZIONE RISCOSSIONE BUONI");

      var buonivalidiritmp = ValutaRicorsivo(promo, ref clusterstmp, vendita, righedaescludereincluster, new List<ArticoloSostitutivoItem>(), buoniRiscossi, minimoScontrino, true);

      return ClusterValueToValidatorResult(buonivalidiritmp, promo, clusterstmp).Documento;
    }
    #endregion

    #region ValidateFidelity

    // Parametro "vendita" contiene la tutti gli sconti di primo livello presenti a scontrino ed immessi dall'utente/cassiere
    // Parametro "promozioni" contiene tutte le promozioni abilitate all'utilizzo nel negozio/canale vendita

    // Metodo "ValidateFidelity" restituisce una lista di "FidelityResult" riguardante ai soli cluster Fidelity validi
    public List<FidelityResult> ValidateFidelity(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi)
    {

      if (logger != null) logger.Log("INIZIO VALIDAZIONE FIDELITY");

      // Azzero il valore sequenziale per la compilazione del matching value tra cluster
      comparer = 0;

      // Aggiorno le righe di vendita con i dati originari dal promomag in caso di swap articolo
      if (articoliSostitutivi.Count > 0)
      {
        vendita.Righe.ForEach(f =>
        {
          ArticoloSostitutivoItem swap = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
          if (swap != null)
          {
            vendita.Totale -= f.Totale;
            vendita.Totale += swap.TotaleArticoloOriginale;

            f.CodiceArticolo = swap.CodiceArticoloOriginale;
            f.Articolo = swap.ArticoloOriginale;
            f.PrezzoUnitario = swap.PrezzoUnitarioArticoloOriginale;
            f.PrezzoListino = swap.PrezzoListinoArticoloOriginale;
            f.Totale = swap.TotaleArticoloOriginale;
          }
        });
      }

      // Canale di vendita
      CanalePromozioneEnum canaleEnum = CanalePromozioneEnum.CASSA;
      switch (vendita.Canale)
      {
        case CanaleEnum.N:
          canaleEnum = CanalePromozioneEnum.CASSA;
          break;
        case CanaleEnum.V:
          canaleEnum = CanalePromozioneEnum.ECOMMERCE;
          break;
        case CanaleEnum.W:
          canaleEnum = CanalePromozioneEnum.SELFSALE;
          break;
        case CanaleEnum.A:
          canaleEnum = CanalePromozioneEnum.APP;
          break;
      }

      // Ricavo le promozioni valide
      var promovalide = GetPromozioniValide(promozioni, vendita, negozio, canaleEnum);

      //Costruisco la lista dei clusters validi
      var clusterstmp = new List<ClusterEntityBase>();
      foreach (Promozione promo in promovalide)
      {
        var clusterspromo = new List<ClusterEntityBase>();
        clusterspromo.AddRange(promo.Fidelity);
        clusterspromo.AddRange(promo.FidelityProdotti);
        clusterspromo.ForEach(f =>
        {
          if (f.CampiUtente.ContainsKey(PRIORITA))
          {
            f.CampiUtente.Remove(PRIORITA);
          }
          f.CampiUtente.Add(PRIORITA, promo.Priorita != null ? promo.Priorita : 1000);
          f.CodicePromozione = promo.Codice;
        });
        clusterstmp.AddRange(clusterspromo);
      }

      //Gestione delle righe da escludere dalla promozione, è valida negli step di validazione successivi
      var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();

      if (logger != null) logger.Log("FINE VALIDAZIONE FIDELITY");

      // Fidelity starts with a zero minimum, and sommaMinimo is true, so satisfied minimums still
      // accumulate.
      var fidelitytmp = ValutaRicorsivo(promovalide, ref clusterstmp, vendita, righedaescludereincluster, articoliSostitutivi, new List<BuonoRiscosso>(), decimal.Zero, true);

      return ClusterValueToValidatorResult(fidelitytmp, promovalide, clusterstmp).PuntiFidelity;
    }

    #endregion

    #region Validate

    // Parametro "vendita" contiene la tutti gli sconti di primo livello presenti a scontrino ed immessi dall'utente/cassiere
    // Parametro "promozioni" contiene tutte le promozioni abilitate all'utilizzo nel negozio/canale vendita

    // Metodo "Validate" restituisce un oggetto di tipo "ValidatorResult" contenente la lista delle promozioni valide

    public ValidatorResult Validate(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, List<ArticoloSostitutivoItem> articoliSostitutivi, List<int> righeDaEscludere, decimal minimoScontrino = 0)
    {

      // Valorizzo l'oggetto risposta "ValidatorResult"
      ValidatorResult result = new ValidatorResult();

      //Se la vendita contiene righe scontabili
      if (vendita.Righe.Any(a => a.TipoRiga.Equals(TipoRigaVenditaEnum.SO) || a.TipoRiga.Equals(TipoRigaVenditaEnum.RS)))
      {

        if (logger != null) logger.Log("INIZIO VALIDAZIONE PROMOZIONI");

        // Azzero il valore sequenziale per la compilazione del matching value tra cluster
        comparer = 0;

        // Azzero i contatori dei cicli
        cicli = 0;
        cicliconflitti = 0;
        ciclipotenziali = 0;

        // Aggiorno le righe di vendita con i dati originari dal promomag in caso di swap articolo
        if (articoliSostitutivi.Count > 0)
        {
          vendita.Righe.ForEach(f =>
          {
            ArticoloSostitutivoItem swap = articoliSostitutivi.Where(w => w.NumeroRigaSostituto == f.NumeroRiga).FirstOrDefault();
            if (swap != null)
            {
              vendita.Totale -= f.Totale;
              vendita.Totale += swap.TotaleArticoloOriginale;

              f.CodiceArticolo = swap.CodiceArticoloOriginale;
              f.Articolo = swap.ArticoloOriginale;
              f.PrezzoUnitario = swap.PrezzoUnitarioArticoloOriginale;
              f.PrezzoListino = swap.PrezzoListinoArticoloOriginale;
              f.Totale = swap.TotaleArticoloOriginale;

            }
          });
        }

        // Canale di vendita
        CanalePromozioneEnum canaleEnum = CanalePromozioneEnum.CASSA;
        switch (vendita.Canale)
        {
          case CanaleEnum.N:
            canaleEnum = CanalePromozioneEnum.CASSA;
            break;
          case CanaleEnum.V:
            canaleEnum = CanalePromozioneEnum.ECOMMERCE;
            break;
          case CanaleEnum.W:
            canaleEnum = CanalePromozioneEnum.SELFSALE;
            break;
          case CanaleEnum.A:
            canaleEnum = CanalePromozioneEnum.APP;
            break;
        }

        // Ricavo le promozioni valide
        var promovalide = GetPromozioniValide(promozioni, vendita, negozio, canaleEnum);

        //Costruisco la lista dei clusters validi
        var clusterstmp = new List<ClusterEntityBase>();
        foreach (Promozione promo in promovalide)
        {
          var clusterspromo = new List<ClusterEntityBase>();
          // Vouchers and fidelity are not gathered here. They are validated only by their own
          // methods.
          clusterspromo.AddRange(promo.Sconti);
          clusterspromo.AddRange(promo.Prezzi);
          clusterspromo.AddRange(promo.Omaggi);
          clusterspromo.AddRange(promo.Combinate);
          clusterspromo.AddRange(promo.UltraPersonalizzate);
          clusterspromo.ForEach(f =>
          {
            if (f.CampiUtente.ContainsKey(PRIORITA))
            {
              f.CampiUtente.Remove(PRIORITA);
            }
            f.CampiUtente.Add(PRIORITA, promo.Priorita != null ? promo.Priorita : 1000);

            // Passo dal minimo valore di emissione a quello di utilizzo
            if (f is Buono)
            {
              var item = f as Buono;
              item.MinimoSpesa = item.MinimoSpesaUtilizzo;
            }
            f.CodicePromozione = promo.Codice;
          });
          clusterstmp.AddRange(clusterspromo);
        }

        // Costruzione del filtro delle righe escluse per cluster
        var righedaescludereincluster = new Dictionary<ClusterEntityBase, List<int>>();
        // Each cluster gets its own copy of the excluded lines, so exclusions added later for one
        // cluster do not affect the others.
        clusterstmp.ForEach(f => righedaescludereincluster.Add(f, righeDaEscludere.ToList()));

        // One empty list is shared by every run, so no redeemed vouchers take part.
        var buoniRiscossi = new List<BuonoRiscosso>();

        var validateresult = ValutaRicorsivo(promovalide, ref clusterstmp, vendita, righedaescludereincluster, articoliSostitutivi, buoniRiscossi, minimoScontrino, true);
        // This copy of the full cluster list is the starting point for each retry on potential
        // lines.
        var tmpclusters = clusterstmp.ToList();

        if (validateresult.Count > 0)
        {
          var sortable = new List<List<ClusterValue>>();
          sortable.Add(validateresult);

          // When some value could still gain potential lines, each potential line triggers a retry
          // with that value's first line excluded. The retry with the highest total weight is
          // kept, and the first result wins a tie.
          if (validateresult.Any(a => a.RighePotenziali.Count > 0))
          {


            var tmpvalue = validateresult;
            foreach (var cluster in validateresult)
            {
              // Dupplicate item
              cluster.RighePotenziali = cluster.RighePotenziali.Distinct(new RighePotenzialiComparer()).ToList();
              foreach (var rp in cluster.RighePotenziali)
              {
                ClusterValue clnew = tmpvalue.Where(w => w.Cluster.Equals(cluster.Cluster)).FirstOrDefault();
                if (clnew != null)
                {
                  ciclipotenziali++;
                  if (logger != null) logger.Log($"INIZIO CICLO POTENZIALI: {ciclipotenziali}");

                  var numerorighe = clnew.RigheVendita.First().NumeroRiga;
                  // Exclusions build up over the retries and are never removed, so each retry
                  // excludes everything the earlier ones did.
                  righedaescludereincluster[clnew.Cluster].Add(numerorighe);

                  var newcl = tmpclusters.ToList();
                  tmpvalue = ValutaRicorsivo(promovalide, ref newcl, vendita, righedaescludereincluster, articoliSostitutivi, buoniRiscossi, minimoScontrino, true);
                  sortable.Add(tmpvalue);

                  if (logger != null) logger.Log($"FINE CICLO POTENZIALI: {ciclipotenziali}");
                }
              }
            }

          }

          // The comparison uses the sum of weights, so a combination of many small values can beat
          // one large value.
          validateresult = sortable.OrderByDescending(o => o.Sum(s => s.Peso)).First();
        }

        if (logger != null) logger.Log("FINE VALIDAZIONE PROMOZIONI");

        result = ClusterValueToValidatorResult(validateresult, promovalide, clusterstmp);
      }
      return result;
    }

    #endregion

    #region ValutaRicorsivo

    private List<ClusterValue> ValutaRicorsivo(List<Promozione> promovalide, ref List<ClusterEntityBase> clusters, VenditaContract vendita, Dictionary<ClusterEntityBase, List<int>> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, List<BuonoRiscosso> buoniRiscossi, decimal minimoIniziale, bool sommaMinimo)
    {
      // The conflict counter restarts on every entry, including nested entries, while cicli counts
      // all entries during one Validate call. Both values are used only for logging.
      cicliconflitti = 0;
      cicli++;
      if (logger != null) logger.Log($"INIZIO ValutaRicorsivo Ciclo: {cicli}");

      //Start della valutazione conflitti
      if (logger != null) logger.Log($"Clusters da valutare: {clusters.Count}");
      // The first pass runs with no globally applied conditions. Later passes receive everything
      // accumulated so far, so minimum-spend conditions can be met by earlier results.
      // This is a snapshot of the full cluster list taken before Valuta narrows it through ref.
      // The restarts below and the final assignment use this snapshot.
      List<ClusterEntityBase> clusterstmp = clusters.ToList();
      List<ClusterValue> valuta = Valuta(ref clusters, vendita, new List<ClusterValue>(), righeDaEscludere, articoliSostitutivi, buoniRiscossi);

      // Schema di risoluzione del conflitto, attraverso la metodologia del "Winner takes all" Specificato & Testato in "PromomagConflittualità.xlsx"
      // Winner takes all : si esegue il raggruppamento dello stesso MinimoSpesa in lotti e si redistribuisce il peso totale fra i sui cluster gruppo 
      // in base alla ripartizione della vendita totale vs vendita su parte con lo stesso minimo
      var combindata = new List<ClusterValue>();
      combindata.AddRange(valuta);
      var _prodotti = vendita.Righe.Select(s => s.NumeroRiga).ToList();
      combindata.ForEach(f =>
      {
        _prodotti = _prodotti.Except(f.RigheVendita.Select(s => s.NumeroRiga)).ToList();
      });

      // Passes repeat while the last pass produced something and some sale line is still not
      // covered by any accumulated value. A pass that adds nothing ends the loop.
      while (valuta.Count > 0 && _prodotti.Count > 0)
      {
        if (logger != null) logger.Log($"Clusters da valutare: {clusters.Count}");
        //Re-Start della valutazione conflitti dopo aver raggiunto i minimi di spesa
        valuta = Valuta(ref clusters, vendita, combindata, righeDaEscludere, articoliSostitutivi, buoniRiscossi);

        combindata.AddRange(valuta);
        combindata.ForEach(f =>
        {
          _prodotti = _prodotti.Except(f.RigheVendita.Select(s => s.NumeroRiga)).ToList();
        });
      }

      // Minimum-spend clusters are grouped per promotion, cluster, type and voucher code, and
      // ordered by minimum spend ascending. Gift clusters come first and the others follow, so the
      // reverse walk below reaches the highest non-gift minimum first.
      var orderdiscendentesconti = combindata
        .Where(c => c.Cluster is IMinimoSpesa && (c.Cluster as IMinimoSpesa).MinimoSpesa > decimal.Zero && c.Cluster is Omaggio)
        .Select(s => new
        {
          grp = new
          {
            PromozioneID = s.Cluster.PromozioneID,
            clusterID = s.Cluster.Id,
            clusterType = s.Cluster.Cluster,
            CodiceBuono = s.CodiceBuono
          },
          cl = s
        })
        .GroupBy(gb => gb.grp, cl => cl.cl)
        .Select(s => new
        {
          Key = s.ToList()[0].Cluster,
          Values = s.ToList()
        })
        .OrderBy(o =>
        {
          return (o.Key as IMinimoSpesa).MinimoSpesa;
        })
        .ToList();

      var orderdiscendentesconti2 = combindata
        .Where(c => c.Cluster is IMinimoSpesa && (c.Cluster as IMinimoSpesa).MinimoSpesa > decimal.Zero && !(c.Cluster is Omaggio))
        .Select(s => new
        {
          grp = new
          {
            PromozioneID = s.Cluster.PromozioneID,
            clusterID = s.Cluster.Id,
            clusterType = s.Cluster.Cluster,
            CodiceBuono = s.CodiceBuono
          },
          cl = s
        })
        .GroupBy(gb => gb.grp, cl => cl.cl)
        .Select(s => new
        {
          Key = s.ToList()[0].Cluster,
          Values = s.ToList()
        })
        .OrderBy(o =>
        {
          return (o.Key as IMinimoSpesa).MinimoSpesa;
        })
        .ToList();

      orderdiscendentesconti.AddRange(orderdiscendentesconti2);

      decimal sommaminimospesa = decimal.Zero;
      // Walking from the highest minimum downward, the first group whose minimum is met stops the
      // walk. A group that fails either excludes its cheapest line and restarts the whole
      // evaluation, or, if it has no lines, is simply dropped.
      foreach (var item in orderdiscendentesconti.ToList().AsEnumerable().Reverse())
      {
        var eval = item.Key as IMinimoSpesa;

        var valutatmp = combindata.Except(item.Values).ToList();
        // Only document-level values, meaning positive weight with no sale lines, add their weight
        // to the spend being checked. Line-level values are accounted for by GetTotaliValutabili.
        var peso = item.Values.Where(w => w.Peso > decimal.Zero && w.RigheVendita.Count == 0).Sum(s => s.Peso);

        var importivalidi = ValidatorHelper.GetTotaliValutabili(vendita, valutatmp, item.Values, minimoIniziale, sommaminimospesa + peso, item.Values[0].RigheEscluseMinimo);
        if ((importivalidi.ImportoMinimo < eval.MinimoSpesa) || (importivalidi.Qta < eval.QtaMinimoPezzi) || importivalidi.Importo < decimal.Zero)
        {
          var listatemp = new List<VenditaRigaItem>();
          item.Values.ForEach(f => listatemp.AddRange(f.RigheVendita));

          if (listatemp.Count > 0)
          {
            // The cheapest line by initial total is the one excluded for this cluster. For
            // example, with lines totalling 5 and 12, the line at 5 is dropped and the minimum is
            // checked again without it.
            if (righeDaEscludere.ContainsKey(item.Key)) righeDaEscludere[item.Key].Add(listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga);
            else righeDaEscludere.Add(item.Key, new List<int>() { listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga });

            var promotmp = clusterstmp.ToList();

            // Riavvio la valutazione per eventuali minimi validati in seguito all'esclusione della riga
            if (logger != null) logger.Log("RIAVVIO LA VALUTAZIONE PER MANCATO MINIMO DA REVERSE");

            // The restart replaces every result gathered so far and carries the grown exclusions.
            // Each restart adds one excluded line, which bounds the depth of recursion.
            combindata = ValutaRicorsivo(promovalide, ref promotmp, vendita, righeDaEscludere, articoliSostitutivi, buoniRiscossi, minimoIniziale, sommaMinimo);
            break;
          }
          else
          {
            // Nessuna riga collegata ai valori correnti
            foreach (var item2 in item.Values)
            {
              combindata.Remove(item2);
            }
          }
        }
        else
        {
          break;
        }
      }

      //Gestita sequenza più sintetica
      decimal progressivomin = minimoIniziale;
      decimal progressivospesa = decimal.Zero;
      foreach (var item in orderdiscendentesconti)
      {
        var eval = item.Key as IMinimoSpesa;

        var valutatmp = combindata.Except(item.Values).ToList();
        var peso = item.Values.Where(w => w.Peso > decimal.Zero && w.RigheVendita.Count == 0).Sum(s => s.Peso);

        var importivalidi = ValidatorHelper.GetTotaliValutabili(vendita, valutatmp, item.Values, progressivomin, progressivospesa + peso, item.Values[0].RigheEscluseMinimo);

        if ((importivalidi.ImportoMinimo < eval.MinimoSpesa) || (importivalidi.Qta < eval.QtaMinimoPezzi) || importivalidi.Importo < decimal.Zero)
        {
          var listatemp = new List<VenditaRigaItem>();
          item.Values.ForEach(f => listatemp.AddRange(f.RigheVendita));
          if (listatemp.Count > 0)
          {
            if (righeDaEscludere.ContainsKey(item.Key)) righeDaEscludere[item.Key].Add(listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga);
            else righeDaEscludere.Add(item.Key, new List<int>() { listatemp.OrderBy(o => o.TotaleIniziale).FirstOrDefault().NumeroRiga });

            var promotmp = clusterstmp.ToList();

            //Riavvio la valutazione per eventuali minimi validati in seguito all'esclusione della riga
            if (logger != null) logger.Log("RIAVVIO LA VALUTAZIONE PER MANCATO MINIMO");

            // Unlike the reverse walk, the forward pass does not stop after a restart. It
            // continues over the remaining groups against the new combindata.
            combindata = ValutaRicorsivo(promovalide, ref promotmp, vendita, righeDaEscludere, articoliSostitutivi, buoniRiscossi, minimoIniziale, sommaMinimo);
          }
          else
          {
            foreach (var item2 in item.Values)
            {
              combindata.Remove(item2);
            }
          }
        }
        else
        {
          if (sommaMinimo)
          {
            progressivospesa += item.Values.Where(w => w.Peso > decimal.Zero && w.RigheVendita.Count == 0).Sum(s => s.Peso);
            progressivomin += eval.MinimoSpesa;
          }
        }
      }

      // The caller's list is restored to the full snapshot, so later reuse sees every cluster and
      // not only the ones narrowed by the last pass.
      clusters = clusterstmp;

      // Return della lista "combindata" inerente ai clusters riferiti ad sconti/buoni/omaggi/... validi
      return combindata;
    }

    #endregion

    #region Valuta

    private List<ClusterValue> Valuta(ref List<ClusterEntityBase> clusters, VenditaContract vendita, List<ClusterValue> condizioniGlobaliApplicate,
          Dictionary<ClusterEntityBase, List<int>> righeDaEscludere, List<ArticoloSostitutivoItem> articoliSostitutivi, List<BuonoRiscosso> buoniRiscossi)
    {

      //Creo la lista di invio al validatore
      var listavalutazione = new List<ClusterValue>();

      //Costruzione "stringa" conflitto
      var allconflitconflitto = new List<ClusterValue>();

      // Per ogni cluster valorizzato all'interno della promozione avvio il validatore corretto
      foreach (var cluster in clusters)
      {
        var _righedaescludere = new List<int>();
        // Excluded lines are looked up by cluster instance, so an exclusion applies only to the
        // cluster object it was recorded for.
        if (righeDaEscludere.ContainsKey(cluster)) _righedaescludere = righeDaEscludere[cluster];

        switch (cluster.Cluster)
        {
          // Cluster Sconto
          case ClusterPromozioneEnum.SCONTO:
            var validSconto = ScontiValidator.Validate(cluster as Sconto, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            // Priorita is read from CampiUtente and cast to short. The public methods must have
            // stored it under PRIORITA before this point, or the lookup throws.
            validSconto.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validSconto);
            break;
          // Cluster Prezzi
          case ClusterPromozioneEnum.PREZZI:
            var validPrezzo = PrezziValidator.Validate(cluster as Prezzo, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger, allconflitconflitto);
            validPrezzo.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validPrezzo);
            break;
          // Cluster Omaggi
          case ClusterPromozioneEnum.OMAGGIO:
            var validOmaggi = OmaggiValidator.Validate(cluster as Omaggio, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validOmaggi.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validOmaggi);
            break;
          // Cluster Combinate
          case ClusterPromozioneEnum.COMBINATA:
            var validCombinate = CombinateValidator.Validate(cluster as Combinata, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validCombinate.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validCombinate);
            break;
          // Cluster Fidelity
          case ClusterPromozioneEnum.FIDELITY:
            var validFidelity = FidelityValidator.Validate(cluster as Fidelity, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validFidelity.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validFidelity);


            break;
          // Cluster Fidelity Prodotto
          case ClusterPromozioneEnum.FIDELITYPRODOTTO:
            var validFidelityProdotto = FidelityProdottoValidator.Validate(cluster as FidelityProdotto, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validFidelityProdotto.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validFidelityProdotto);

            break;
          // Cluster Buoni Sconto
          case ClusterPromozioneEnum.BUONI:
            var validBuoni = BuoniScontoValidator.Validate(cluster as Buono, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validBuoni.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validBuoni);
            break;
          // Cluster Regali
          case ClusterPromozioneEnum.REGALI:
            break;
          // Cluster Ultra Personalizzata
          case ClusterPromozioneEnum.ULTRAPERSONALIZZATA:
            var validUp = UPValidator.Validate(cluster as UltraPersonalizzata, vendita, condizioniGlobaliApplicate, _righedaescludere, articoliSostitutivi, logger);
            validUp.ForEach(f => f.Priorita = (short)cluster.CampiUtente[PRIORITA]);
            allconflitconflitto.AddRange(validUp);
            break;
          case ClusterPromozioneEnum.BUONISCONTOMANUALI:
            break;
        }

      }

      //Valutazione dei conflitti
      if (allconflitconflitto.Count() > 0)
      {

        // Line flags are rebuilt from zero on each pass, because the set of cluster values changes
        // between passes and bits are reassigned from index zero.
        vendita.Righe.ForEach(f => f.PromoEvaluation = 0);

        int bitIndex = 0;
        foreach (ClusterValue cluster in allconflitconflitto)
        {
          // Each conflicting cluster value takes its own single bit, so one pass handles at most
          // 64 values; the 65th throws here rather than reusing a bit.
          if (bitIndex > BitValues.Length - 1) throw new IndexOutOfRangeException("BitValues non sufficienti");
          cluster.BitId = BitValues[bitIndex];
          bitIndex++;
        }

        foreach (ClusterValue cluster in allconflitconflitto)
        {
          if (cluster.BestChoice)
          {
            //Identifico le sole righe candidabili al conflitto
            var numeririga = cluster.RigheVendita.Select(s => s.NumeroRiga).ToList();

            vendita.Righe.Where(w => numeririga.Contains(w.NumeroRiga)).ToList().ForEach(f =>
            {
              //Visto che è un bit settato con l'operatore AND aggiorno il valore a bit con l'operatore OR
              f.PromoEvaluation = f.PromoEvaluation | cluster.BitId;
            });
          }
        }

        // ComparerValue keeps increasing across passes within one public call. It is reset only at
        // the start of each public Validate method.
        allconflitconflitto.ForEach(f => f.ComparerValue = comparer++);

        // Only distinct non-zero line flags are passed on. A line that no BestChoice value claims
        // produces no flag.
        listavalutazione = RisolviConflitti(allconflitconflitto, vendita.Righe.Where(w => w.PromoEvaluation != 0).Select(s => s.PromoEvaluation).Distinct().ToList());

        // The cluster list passed by reference is narrowed to the clusters that produced a value
        // on this pass. Clusters that produced nothing drop out of later passes.
        clusters = allconflitconflitto.Select(s => s.Cluster).Distinct().ToList();
      }


      //Valutazione dei conflitti per buoni riscossi
      if (buoniRiscossi.Count > 0)
      {
        var buonoValidiRiscossione = new List<ClusterValue>();

        foreach (var item in buoniRiscossi)
        {
          var _righedaescludere = new List<int>();
          if (righeDaEscludere.ContainsKey(item.Cluster)) _righedaescludere = righeDaEscludere[item.Cluster];

          switch (item.Cluster.Cluster)
          {
            // Cluster Buoni Sconto
            case ClusterPromozioneEnum.BUONI:
              var validBuoni = BuoniScontoValidator.ValidateRiscossione(item.Cluster as Buono, vendita, item.Buono, condizioniGlobaliApplicate, _righedaescludere, logger);
              validBuoni.ForEach(f => f.Priorita = (short)item.Cluster.CampiUtente[PRIORITA]);
              buonoValidiRiscossione.AddRange(validBuoni);
              break;
            case ClusterPromozioneEnum.BUONISCONTOMANUALI:
              var validBuoniMan = BuoniManualiValidator.ValidateRiscossione(item.Cluster as BuoniScontoManuali, vendita, item.Buono, condizioniGlobaliApplicate);
              validBuoniMan.ForEach(f => f.Priorita = (short)item.Cluster.CampiUtente[PRIORITA]);
              buonoValidiRiscossione.AddRange(validBuoniMan);
              break;
          }
        }
        buonoValidiRiscossione.ForEach(f => f.ComparerValue = comparer++);

        listavalutazione.AddRange(buonoValidiRiscossione);
      }

      return listavalutazione;
    }

    #endregion

    #region ClusterValueToValidatorResult

    // Helper che trasferisce una lista di ClusterValue in un oggetto ValidatorResult
    private ValidatorResult ClusterValueToValidatorResult(List<ClusterValue> clustersValue, List<Promozione> promovalide, List<ClusterEntityBase> clusters)
    {
      var result = new ValidatorResult();

      foreach (ClusterValue cluster in clustersValue)
      {

        // Ci sono dei contenuto di peso valido e delle righe a cui è stato attribuito
        if (cluster.Peso > decimal.Zero && cluster.RigheVendita.Count > 0)
        {
          foreach (var riga in cluster.RigheVendita)
          {
            // Aggiungo la riga
            var rigaResult = new RigaResult();

            rigaResult.Cluster = cluster.Cluster.Cluster;
            rigaResult.ClusterId = cluster.Cluster.Id;
            rigaResult.CodiceArticolo = riga.CodiceArticolo;
            // SingleOrDefault throws if two valid promotions share the Id, and the dot that
            // follows throws if none matches.
            rigaResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
            rigaResult.NumeroRiga = riga.NumeroRiga;
            rigaResult.PrezzoVendita = riga.PrezzoUnitario;
            rigaResult.ScontoPercentuale = riga.ScontoPercentuale;
            rigaResult.ScontoValore = riga.ScontoValore;
            rigaResult.ScontoMerce = riga.ScontoMerce;
            rigaResult.PromozioneID = cluster.Cluster.PromozioneID;
            rigaResult.Gruppo = riga.Gruppo;
            rigaResult.Totale = riga.Totale;
            rigaResult.CodiceBuono = riga.CodiceBuono;

            result.Righe.Add(rigaResult);
          }
        }

        // Documento
        if (cluster.Peso > decimal.Zero && cluster.RigheVendita.Count == 0)
        {
          var documentoResult = new DocumentoResult();
          documentoResult.Cluster = cluster.Cluster.Cluster;
          documentoResult.ClusterId = cluster.Cluster.Id;
          documentoResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
          documentoResult.PromozioneID = cluster.Cluster.PromozioneID;
          documentoResult.ScontoPercentuale = 0.0m;
          documentoResult.ScontoValore = cluster.Peso;
          documentoResult.CodiceBuono = cluster.CodiceBuono;

          result.Documento.Add(documentoResult);
        }

        // Omaggio
        if (cluster.Omaggi > decimal.Zero)
        {
          var cl = (Omaggio)cluster.Cluster;
          var omaggioResult = new OmaggioResult();
          omaggioResult.Cluster = cluster.Cluster.Cluster;
          omaggioResult.ClusterId = cluster.Cluster.Id;
          omaggioResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
          omaggioResult.PromozioneID = cluster.Cluster.PromozioneID;
          omaggioResult.ArticoliTarget = cl.ArticoliTarget;
          omaggioResult.Qta = cluster.Omaggi;
          omaggioResult.ArticoloContributo = cl.ExtCodiceArticoloContributo;
          omaggioResult.Contributo = cl.Contributo;
          omaggioResult.NoAltriOmaggi = cl.NoAltriOmaggi;

          result.Omaggi.Add(omaggioResult);
        }

        // Buoni Sconto
        if (cluster.BuoniSconto.Count > 0)
        {
          foreach (BuonoScontoItem buono in cluster.BuoniSconto)
          {
            var buonoResult = new BuonoScontoResult();

            buonoResult.Cluster = cluster.Cluster.Cluster;
            buonoResult.ClusterId = cluster.Cluster.Id;
            buonoResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
            buonoResult.PromozioneID = cluster.Cluster.PromozioneID;
            buonoResult.ScontoPercentuale = buono.ScontoPercentuale;
            buonoResult.ScontoValore = buono.ScontoValore;
            buonoResult.DataInizioValidita = buono.DataInizioValidita;
            buonoResult.DataFineValidita = buono.DataFineValidita;
            buonoResult.MinimoSpesaUtilizzo = buono.MinimoSpesaUtilizzo;

            result.BuoniSconto.Add(buonoResult);
          }

        }

        // Fidelity Prodotto
        if (cluster.FidelityProdotto.Count > 0)
        {
          var fidelityResult = new FidelityResult();
          fidelityResult.Cluster = cluster.Cluster.Cluster;
          fidelityResult.ClusterId = cluster.Cluster.Id;
          fidelityResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
          fidelityResult.PromozioneID = cluster.Cluster.PromozioneID;
          fidelityResult.BestChoice = cluster.BestChoice;
          fidelityResult.Punti = cluster.PuntiFidelity;
          fidelityResult.Moltiplicatore = cluster.MoltiplicatorePuntiFidelity;

          foreach (var fidelityProdotto in cluster.FidelityProdotto)
          {
            var fidelityProdottoResult = new FidelityProdottoResult();
            fidelityProdottoResult.CodiceArticolo = fidelityProdotto.CodiceArticolo;
            fidelityProdottoResult.NumeroRiga = fidelityProdotto.NumeroRiga;
            fidelityProdottoResult.Importo = fidelityProdotto.RigaContract.Totale;
            fidelityResult.Righe.Add(fidelityProdottoResult);
          }

          result.PuntiFidelity.Add(fidelityResult);
        }

        // Fidelity non Prodotto
        if (cluster.FidelityProdotto.Count == 0 && (cluster.MoltiplicatorePuntiFidelity > decimal.Zero || cluster.PuntiFidelity > decimal.Zero))
        {
          var fidelityResult = new FidelityResult();
          fidelityResult.Cluster = cluster.Cluster.Cluster;
          fidelityResult.ClusterId = cluster.Cluster.Id;
          fidelityResult.CodicePromo = promovalide.SingleOrDefault(s => s.Id == cluster.Cluster.PromozioneID).Codice;
          fidelityResult.PromozioneID = cluster.Cluster.PromozioneID;
          fidelityResult.BestChoice = cluster.BestChoice;
          fidelityResult.Punti = cluster.PuntiFidelity;
          fidelityResult.Moltiplicatore = cluster.MoltiplicatorePuntiFidelity;
          fidelityResult.PuntiSuDocumento = cluster.PuntiSuDocumento;

          result.PuntiFidelity.Add(fidelityResult);
        }
      }


      // The minimum spend of every cluster that contributed a row, a document discount or a gift
      // is added up. This makes MinimoImportoVendita the total spend the applied promotions
      // require together.
      foreach (var cluster in clusters)
      {
        if (cluster is IMinimoSpesa)
        {
          var contaarticoli = result.Documento.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID)
                              || result.Righe.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID)
                              || result.Omaggi.Any(a => a.Cluster == cluster.Cluster && a.ClusterId == cluster.Id && a.PromozioneID == cluster.PromozioneID);

          if (contaarticoli)
          {
            result.MinimoImportoVendita += (cluster as IMinimoSpesa).MinimoSpesa;
          }
        }
      }

      return result;

    }

    #endregion

    #region RisolviConflitti

    // Helper utilizzato per la risoluzione dei "conflitti"
    private List<ClusterValue> RisolviConflitti(List<ClusterValue> clusters, List<ulong> bitFlags)
    {


      cicliconflitti++;
      if (logger != null) logger.Log($"***RisolviConflitti Ciclo: {cicli} - Cicli conflitti: {cicliconflitti}");

      var msglog = new StringBuilder();

      // Helper utilizzato per la risoluzione dei "conflitti"
      if (clusters.Count == 0)
      {
        return new List<ClusterValue>();
      }
      else if (clusters.Count == 1)
      {
        return clusters;
      }
      else
      {
        List<ClusterValue> validItems = new List<ClusterValue>();

        // Enumerator on flags
        bitFlags.Sort(PowerOf2Comparison);
        foreach (ulong bitflag in bitFlags)
        {

          //Fine validazione conflitti
          if (clusters.Count == 0)
          {
            return validItems;
          }

          // Check if we have already handled this on a previus flag check
          if (validItems.Select(s => s.BitId).Contains(bitflag))
          {
            continue;
          }

          // Handling of conflict
          if (!IsPowerOfTwo(bitflag))
          {

            // Select not exclusive items
            List<ClusterValue> conflict = SplitClusters(clusters, bitflag);

            if (conflict.Count == 0)
            {
              continue;
            }

            List<ulong> bitIdevaluated = validItems.Select(s => s.BitId).ToList();

            List<ulong> bitIdconflict = conflict.Select(s => s.BitId).ToList();

            // The whole conflict is skipped if any of its values has already been accepted by an
            // earlier flag.
            if (bitIdevaluated.Intersect(bitIdconflict).ToList().Count > 0)
            {
              continue;
            }

            // Select best choice
            ClusterValue bestchoice = GetBestChoice(conflict);

            // Temporary result
            List<ClusterValue> tmpResult = new List<ClusterValue>();

            // Calculation of inner single item conflicts
            if (bestchoice.RigheVendita.Count() > 1)
            {
              // Lista per raccogliere i bitid degli articoli interni al cluster
              var bitarticolicluster = new List<ulong>();

              // Process other item bitarticolicluster for one more Calculation
              foreach (var r in bestchoice.RigheVendita)
              {
                // A line whose flag differs from the winner's own bit is also claimed by other
                // values. Removing the winner's bit leaves the rivals' bits. For example, flag 7
                // with winner bit 2 gives 5.
                if (r.RigaContract.PromoEvaluation != bestchoice.BitId)
                {
                  ulong newbitconflitto = (r.RigaContract.PromoEvaluation & ~bestchoice.BitId);
                  bitarticolicluster.Add(newbitconflitto);
                }
              }

              //Dupplicate erased
              bitarticolicluster = bitarticolicluster.Distinct().ToList();

              var numeririga = bestchoice.RigheVendita.Select(s => s.NumeroRiga).ToList();
              // Valutazione conflitti del cluster in esame con gli altri cluster
              List<ClusterValue> clusterssegnatid = clusters.Where(w => w.BitId != bestchoice.BitId && w.RigheVendita.Select(s => s.NumeroRiga).Intersect(numeririga).Count() > 0).ToList();

              // The rivals that share lines with the winner are resolved among themselves. Their
              // total weight is then compared with the winner's weight alone.
              var risoluzioneconflitto = RisolviConflitti(clusterssegnatid, bitarticolicluster);

              // A questo punto devo confrontare il peso totale derivante da:
              // 1. Peso del cluster in esame + peso non in conflitto con il cluster di Omaggio
              // 2. Peso dei soli cluster in conflitto
              // Se la combinazione risolta con ilcluster Omaggio ha Peso elevato
              // allora uso tale combinazione come risultato
              // altrimenti uso la combinazione con i soli altri cluster
              decimal pesometodo1 = risoluzioneconflitto.Sum(s => s.Peso);
              var artcltoremove = new List<VenditaRigaItem>();
              // insert the calculation in tmp result
              if (pesometodo1 > bestchoice.Peso)
              {
                tmpResult.AddRange(risoluzioneconflitto);
              }
              else
              {
                foreach (var rp in clusterssegnatid)
                {
                  if (rp.RighePotenziali.Count > 0)
                  {
                    // When the winner is kept, the first line of each losing rival that has
                    // potential lines is recorded on the winner. Validate later uses these to
                    // retry with that line excluded.
                    bestchoice.RighePotenziali.Add(rp.RigheVendita[0].RigaContract);
                  }
                }
                tmpResult.Add(bestchoice);
              }

              // Every line touched by this conflict, or by the values chosen, removes all values
              // on those lines from the remaining pool. This includes values that did not take
              // part in the conflict, so they cannot win the same lines again.
              conflict.ForEach(f => artcltoremove.AddRange(f.RigheVendita));
              tmpResult.ForEach(f => artcltoremove.AddRange(f.RigheVendita));

              // Elimino i clusters che sono scorrelati dalle promozioni impattanti e per i quali non è pensato di risolvere il conflitto
              foreach (var item in artcltoremove)
              {
                var itemstoremove = clusters.Where(w => w.RigheVendita.Any(a => a.NumeroRiga.Equals(item.NumeroRiga))).ToList();
                clusters = clusters.Except(itemstoremove).ToList();
              }
            }
            else
            {
              // insert the calculation in tmp result
              tmpResult.Add(bestchoice);
            }


            // Elimino i clusters che hanno il priciple conflitto risolto correttamente
            List<int> numerorighevinte = new List<int>();
            // Values that lost this conflict and still had potential lines release those lines.
            // Every value on those lines is dropped from the pool.
            var itemstoremovecompitence = conflict.Except(tmpResult);
            // The losers leave the pool, so a later conflict cannot give them these lines again.
            clusters = clusters.Except(itemstoremovecompitence).ToList();
            foreach (var item in itemstoremovecompitence)
            {
              // Questo perchè se un articolo si sta riprendendo il potenziale vuol dire che lo stava perdendo
              // pr cui il potenziale degli altri valori verrà messo a zero
              if (item.RighePotenziali.Count > 0)
              {
                numerorighevinte.AddRange(item.RighePotenziali.Select(s => s.NumeroRiga));
              }
            }
            foreach (var item in numerorighevinte)
            {
              var itemstoremove = clusters.Where(w => w.RigheVendita.Any(a => a.NumeroRiga.Equals(item))).ToList();
              clusters = clusters.Except(itemstoremove).ToList();
            }

            validItems.AddRange(tmpResult);
          }
          else
          {
            // Select not exclusive items
            List<ClusterValue> exclusive = clusters.Where(w => w.BitId == bitflag).ToList();

            // Add items into result
            foreach (ClusterValue item in exclusive)
            {
              // Per ogni valore escluso controllo che ci sia un minimo superato
              if (item.RigheVendita.Count > 1)
              {
                // A cluster value with several lines is accepted here only if every one of its
                // lines is exclusive. If any line is shared, the value is left to the conflict
                // flags.
                if (item.RigheVendita.All(a => IsPowerOfTwo(a.RigaContract.PromoEvaluation)))
                {
                  if (logger != null) {
                    msglog.Append($"{string.Join(",", item.RigheVendita.Select(s => s.CodiceArticolo))} -> " +
                                  $"P: {item.Cluster.CodicePromozione}, " +
                                  $"C: {item.Cluster.ToString().Split('.').Last()}: {item.Cluster.Id} - ");
                  }
                  validItems.Add(item);
                }
              }
              else
              {
                if (logger != null)
                {
                  msglog.Append($"{string.Join(",", item.RigheVendita.Select(s => s.CodiceArticolo))} -> " +
                                $"P: {item.Cluster.CodicePromozione}, " +
                                $"C: {item.Cluster.ToString().Split('.').Last()}: {item.Cluster.Id} - ");
                }
                validItems.Add(item);
              }
            }
          }
        }

        if (logger != null && msglog.Length > 0)
        {
          logger.Log($"Articoli senza conflitti: {msglog?.ToString()}");
        }

        // We should handle also the cluster items without best choice
        List<ClusterValue> tmp2 = clusters.Where(w => !w.BestChoice).ToList();
        if (tmp2.Count() > 0)
        {
          msglog.Clear();
          tmp2.ForEach(f =>
          {
            msglog.Append($"{string.Join(",", f.RigheVendita.Select(s => s.CodiceArticolo))} -> " +
                          $"P: {f.Cluster.CodicePromozione}, " +
                          $"C: {f.Cluster.ToString().Split('.').Last()}: {f.Cluster.Id} - ");
          });

          if (logger != null) logger.Log($"Articoli senza BestChoice: {msglog?.ToString()}");

          validItems.AddRange(tmp2);
        }

        return validItems;
      }
    }

    #endregion

    #region PowerOf2Comparison

    /// <summary>
    /// Sorts combined flags, which are lines claimed by several values, ahead of single-bit flags,
    /// so conflicts are resolved before exclusive lines are accepted. For example, flags 3, 4 and 5
    /// are ordered 3, 5, 4 or 5, 3, 4. This is not a strict ordering, so the order among combined
    /// flags is not fixed.
    /// </summary>
    private int PowerOf2Comparison(ulong x, ulong y)
    {
      if (IsPowerOfTwo(x))
        return 1;
      else if (IsPowerOfTwo(y))
        return -1;
      return 0;
    }

    #endregion

    #region SplitClusters

    // Helper method that select cluster/s which match flag
    private List<ClusterValue> SplitClusters(List<ClusterValue> clusters, ulong bitFlag)
    {
      var logsplitconflictid = new StringBuilder();
      List<ClusterValue> toReturn = new List<ClusterValue>();

      foreach (ClusterValue cluster in clusters)
      {
        // A cluster value belongs to a conflict when its own bit is inside the combined flag. For
        // example, flag 5 (binary 101) selects the values with bit 1 and bit 4, but not bit 2.
        if ((bitFlag & cluster.BitId) == cluster.BitId)
        {
          toReturn.Add(cluster);
          if (logger != null) {
            var type = cluster.Cluster.ToString().Split('.').Last();
            logsplitconflictid.Append($"P: {cluster.Cluster.CodicePromozione}, C: {type} {cluster.Cluster.Id} - ");
          }
        }
      }

      if (logger != null && toReturn.Count > 0)
        logger.Log($"Clusters in conflitto per l'articolo {toReturn[0].RigheVendita[0].CodiceArticolo}: {logsplitconflictid?.ToString()}");

      return toReturn;
    }

    #endregion

    #region GetBestChoice

    // Helper method that select best choice
    private ClusterValue GetBestChoice(List<ClusterValue> conflitti)
    {
      // When a gift cluster is involved, the winner is the value with the highest bit, which is
      // the one added last to the list, and not the one with the highest weight. Otherwise the
      // highest weight wins. Ties go to the lower Priorita number, and the default Priorita is
      // 1000.
      if (conflitti.Any(a => a.Cluster is Omaggio))
        return conflitti.OrderByDescending(o => o.BitId).ThenBy(t => t.Priorita).FirstOrDefault();
      else
        return conflitti.OrderByDescending(o => o.Peso).ThenBy(t => t.Priorita).FirstOrDefault();
    }

    #endregion

    #region GetPromozioniValide

    // Helper che restituisce la lista delle promozioni valide
    public List<Promozione> GetPromozioniValide(List<Promozione> promozioni, VenditaContract vendita, NegozioContract negozio, CanalePromozioneEnum canale)
    {

      //Controllo validazione promozioni in arco temporale
      DayOfWeek giorno = vendita.Data.DayOfWeek;
      DateTime datavendita = vendita.Data.Date;
      // Hours are whole numbers and both ends are inclusive. A window from 9 to 12 therefore
      // accepts any time up to 12:59, and an empty start or end means 0 or 24.
      int oravendita = vendita.Data.Hour;

      // Primo livello di controllo, priorità canale, validità dell'arco temporale e negli orari in cui la promozione è attiva
      IEnumerable<Promozione> promoall = promozioni.Where(w => w.Attiva && w.DataInizio <= datavendita && w.DataFine >= datavendita && ((w.Canali & canale) == canale))
                                                   .Where(w => w.NuovoCliente == false || (vendita.NuovoCliente && w.NuovoCliente == true));

      switch (giorno)
      {
        case DayOfWeek.Sunday:
          promoall = promoall.Where(w => w.Domenica && (w.DomenicaOraInizio ?? 0) <= oravendita && (w.DomenicaOraFine != null ? w.DomenicaOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Monday:
          promoall = promoall.Where(w => w.Lunedi && (w.LunediOraInizio ?? 0) <= oravendita && (w.LunediOraFine != null ? w.LunediOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Tuesday:
          promoall = promoall.Where(w => w.Martedi && (w.MartediOraInizio ?? 0) <= oravendita && (w.MartediOraFine != null ? w.MartediOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Wednesday:
          promoall = promoall.Where(w => w.Mercoledi && (w.MercolediOraInizio ?? 0) <= oravendita && (w.MercolediOraFine != null ? w.MercolediOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Thursday:
          promoall = promoall.Where(w => w.Giovedi && (w.GiovediOraInizio ?? 0) <= oravendita && (w.GiovediOraFine != null ? w.GiovediOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Friday:
          promoall = promoall.Where(w => w.Venerdi && (w.VenerdiOraInizio ?? 0) <= oravendita && (w.VenerdiOraFine != null ? w.VenerdiOraFine : 24) >= oravendita);
          break;
        case DayOfWeek.Saturday:
          promoall = promoall.Where(w => w.Sabato && (w.SabatoOraInizio ?? 0) <= oravendita && (w.SabatoOraFine != null ? w.SabatoOraFine : 24) >= oravendita);
          break;
      }

      // Secondo livello di controllo, filtri su negozio e condizioni documento
      var result = new List<Promozione>();
      var listanegozi = new List<NegozioContract>();
      if (negozio != null) listanegozi.Add(negozio);

      IQueryable<NegozioContract> listanegoziq = listanegozi.AsQueryable();

      foreach (var promo in promoall)
      {

        bool governato = false;
        bool condizionato = false;

        //Verifico la governance
        if (!string.IsNullOrEmpty(promo.Negozi))
        {
          // A store filter with no store given excludes the promotion. A promotion with no store
          // filter applies everywhere.
          if (negozio != null)
          {
            // The store filter is JSON, turned into an expression and run on a list that holds
            // only the current store.
            var fltrNegoziDeserialized = JsonConvert.DeserializeObject<FilterContract>(promo.Negozi);
            var expression = FilterHelper.BuildDynamicWhereClause<NegozioContract>(fltrNegoziDeserialized);
            var negozifiltrati = listanegoziq.Where(expression);
            if (negozifiltrati.Count() > 0) governato = true;
          }
        }
        else
        {
          governato = true;
        }

        //Verifico la presenza di filtri sui cluster fidelity
        if (promo.ClustersFidelity.Count > 0)
        {
          // Fidelity cluster filters match only the sale's own cluster ID. When there is no
          // filter, every customer qualifies.
          if (promo.ClustersFidelity.Any(a => a.ExtIdClusterFidelity == vendita.ClusterFidelityID)) condizionato = true;
        }
        else
        {
          condizionato = true;
        }

        if (governato && condizionato)
        {
          // Filter expressions are compiled into each cluster's CampiUtente here, before the
          // clusters are validated.
          CompilaCondizioniArticolo(promo);
          result.Add(promo);
        }
      }

      return result;
    }

    public void CompilaCondizioniArticolo(Promozione promo)
    {

      //SCONTI
      if (promo.Sconti.Count > 0)
      {
        foreach (var cluster in promo.Sconti)
        {

          // This is break, not continue. The first cluster that already holds compiled filters
          // stops compilation for all the clusters after it in this promotion.
          if (cluster.CampiUtente.ContainsKey("ARTICOLITARGET") || cluster.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || cluster.CampiUtente.ContainsKey("ARTICOLICONDIZIONE")) { break; }

          if (!string.IsNullOrEmpty(cluster.ArticoliTarget))
          {
            var fltrArticoloTargetDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliTarget);
            var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloTargetDeserialized);
            cluster.CampiUtente.Add("ARTICOLITARGET", expression);
          }
          if (!string.IsNullOrEmpty(cluster.ArticoliCondizione))
          {
            var fltrArticoloCondizioneDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliCondizione);
            // A condition filter is compiled only if it has predicates or a minimum quantity, so
            // an empty filter with no quantity leaves the condition unset.
            if (fltrArticoloCondizioneDeserialized.Predicates.Count > 0 || cluster.QtaMinimoCondizione > decimal.Zero)
            {
              var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloCondizioneDeserialized);
              cluster.CampiUtente.Add("ARTICOLICONDIZIONE", expression);
            }
          }

          //Creo la lista con le espressioni degli articoli esclusi
          var espressioniarticoliesclusi = new List<Expression<Func<ArticoloContract, bool>>>();
          foreach (var art in cluster.ArticoliEsclusi)
          {
            if (!string.IsNullOrEmpty(art.ArticoliEsclusi))
            {
              var fltrArticoloDeserialized = JsonConvert.DeserializeObject<FilterContract>(art.ArticoliEsclusi);
              if (fltrArticoloDeserialized.Predicates.Count > 0)
              {
                var espressione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloDeserialized);
                espressioniarticoliesclusi.Add(espressione);
              }
            }
          }
          // The excluded list is always stored, and it is empty when no filter has predicates.
          cluster.CampiUtente.Add("ARTICOLIESCLUSI", espressioniarticoliesclusi);

        }

      }

      //PREZZI
      if (promo.Prezzi.Count > 0)
      {
        foreach (var cluster in promo.Prezzi)
        {

          if (cluster.CampiUtente.ContainsKey("ARTICOLITARGET") || cluster.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || cluster.CampiUtente.ContainsKey("ARTICOLICONDIZIONE")) { break; }

          if (!string.IsNullOrEmpty(cluster.ArticoliTarget))
          {
            var fltrArticoloTargetDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliTarget);
            var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloTargetDeserialized);
            cluster.CampiUtente.Add("ARTICOLITARGET", expression);
          }
          if (!string.IsNullOrEmpty(cluster.ArticoliCondizione))
          {
            var fltrArticoloCondizioneDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliCondizione);
            if (fltrArticoloCondizioneDeserialized.Predicates.Count > 0 || cluster.QtaMinimoCondizione > decimal.Zero)
            {
              var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloCondizioneDeserialized);
              cluster.CampiUtente.Add("ARTICOLICONDIZIONE", expression);
            }
          }

          //Creo la lista con le espressioni degli articoli esclusi
          var espressioniarticoliesclusi = new List<Expression<Func<ArticoloContract, bool>>>();
          foreach (var art in cluster.ArticoliEsclusi)
          {
            if (!string.IsNullOrEmpty(art.ArticoliEsclusi))
            {
              var fltrArticoloDeserialized = JsonConvert.DeserializeObject<FilterContract>(art.ArticoliEsclusi);
              if (fltrArticoloDeserialized.Predicates.Count > 0)
              {
                var espressione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloDeserialized);
                espressioniarticoliesclusi.Add(espressione);
              }
            }
          }
          cluster.CampiUtente.Add("ARTICOLIESCLUSI", espressioniarticoliesclusi);

        }
      }

      //COMBINATE
      if (promo.Combinate.Count > 0)
      {
        foreach (var cluster in promo.Combinate)
        {

          if (cluster.CampiUtente.ContainsKey("ARTICOLITARGET") || cluster.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || cluster.CampiUtente.ContainsKey("ARTICOLICONDIZIONE")) { break; }

          // Combination clusters compile only their condition filter, with no target or excluded
          // items.
          if (!string.IsNullOrEmpty(cluster.ArticoliCondizione))
          {
            var fltrArticoloCondizioneDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliCondizione);
            if (fltrArticoloCondizioneDeserialized.Predicates.Count > 0 || cluster.QtaMinimoCondizione > decimal.Zero)
            {
              var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloCondizioneDeserialized);
              cluster.CampiUtente.Add("ARTICOLICONDIZIONE", expression);
            }
          }

        }
      }

      //OMAGGIO
      if (promo.Omaggi.Count > 0)
      {
        foreach (var cluster in promo.Omaggi)
        {

          if (cluster.CampiUtente.ContainsKey("ARTICOLITARGET") || cluster.CampiUtente.ContainsKey("ARTICOLIESCLUSI") || cluster.CampiUtente.ContainsKey("ARTICOLICONDIZIONE")) { break; }

          if (!string.IsNullOrEmpty(cluster.ArticoliTarget))
          {
            var fltrArticoloTargetDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliTarget);
            var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloTargetDeserialized);
            cluster.CampiUtente.Add("ARTICOLITARGET", expression);
          }

          if (!string.IsNullOrEmpty(cluster.ArticoliCondizione))
          {
            var fltrArticoloCondizioneDeserialized = JsonConvert.DeserializeObject<FilterContract>(cluster.ArticoliCondizione);
            if (fltrArticoloCondizioneDeserialized.Predicates.Count > 0 || cluster.QtaMinimoCondizione > decimal.Zero)
            {
              var expression = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloCondizioneDeserialized);
              cluster.CampiUtente.Add("ARTICOLICONDIZIONE", expression);
            }
          }

          // Creo la lista con le espressioni degli articoli esclusi
          var espressioniarticoliesclusi = new List<Expression<Func<ArticoloContract, bool>>>();
          foreach (var art in cluster.ArticoliEsclusi)
          {
            if (!string.IsNullOrEmpty(art.ArticoliEsclusi))
            {
              var fltrArticoloDeserialized = JsonConvert.DeserializeObject<FilterContract>(art.ArticoliEsclusi);
              if (fltrArticoloDeserialized.Predicates.Count > 0)
              {
                var espressione = FilterHelper.BuildDynamicWhereClause<ArticoloContract>(fltrArticoloDeserialized);
                espressioniarticoliesclusi.Add(espressione);
              }
            }
          }
          cluster.CampiUtente.Add("ARTICOLIESCLUSI", espressioniarticoliesclusi);

        }
      }
    }



    #endregion

    #region IsPowerOfTwo

    // Helper method that check if a flag is power of two
    private bool IsPowerOfTwo(ulong x)
    {
      // A flag with exactly one bit set is a power of two; a sale line with such a flag has only
      // one candidate cluster value. Zero is excluded explicitly, because zero AND (zero minus
      // one) also gives zero.
      return (x != 0) && ((x & (x - 1)) == 0);
    }

    #endregion

  }

}
