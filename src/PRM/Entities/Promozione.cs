/*
 * Models one promotion as a header plus typed cluster collections. The header gates eligibility
 * through an active flag, a date range, a channel bit set and a new-customer flag. It adds a flag
 * and optional start and end hours for each weekday, a store filter and an optional list of
 * loyalty clusters. Every collection starts empty, so a promotion built in code can be filled with
 * Add and needs no null checks.
 */
using System;
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;
using TelnoVex.R1Engine.PRM.Entities.ClusterBuoni;
using TelnoVex.R1Engine.PRM.Entities.ClusterCombinate;
using TelnoVex.R1Engine.PRM.Entities.ClusterFidelity;
using TelnoVex.R1Engine.PRM.Entities.ClusterOmaggi;
using TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi;
using TelnoVex.R1Engine.PRM.Entities.ClusterSconti;
using TelnoVex.R1Engine.PRM.Entities.ClusterUltraPersonalizzata;

namespace TelnoVex.R1Engine.PRM.Entities.Base
{
    /// <summary>
    /// A promotion: when, where and to whom it applies, and its clusters. Hours are whole hours;
    /// a missing start counts as 0 and a missing end as 24. Negozi is a JSON filter on
    /// NegozioContract; ClustersFidelity, when not empty, limits it to those loyalty clusters.
    /// </summary>
    public class Promozione
    {
        public int Id { get; set; }
        public string Codice { get; set; }
        public short? Priorita { get; set; }
        public bool Attiva { get; set; }
        public DateTime DataInizio { get; set; }
        public DateTime DataFine { get; set; }
        /// <summary>
        /// A [Flags] set, so several channels combine with the | operator; for example, Pos | App
        /// gives 3.
        /// </summary>
        public CanalePromozioneEnum Canali { get; set; }
        public bool NuovoCliente { get; set; }

        public bool Lunedi { get; set; }
        /// <summary>
        /// Each weekday has a flag and a nullable hour pair, and with both hours null a flagged day
        /// qualifies from hour 0 to 24.
        /// </summary>
        public int? LunediOraInizio { get; set; }
        public int? LunediOraFine { get; set; }
        public bool Martedi { get; set; }
        public int? MartediOraInizio { get; set; }
        public int? MartediOraFine { get; set; }
        public bool Mercoledi { get; set; }
        public int? MercolediOraInizio { get; set; }
        public int? MercolediOraFine { get; set; }
        public bool Giovedi { get; set; }
        public int? GiovediOraInizio { get; set; }
        public int? GiovediOraFine { get; set; }
        public bool Venerdi { get; set; }
        public int? VenerdiOraInizio { get; set; }
        public int? VenerdiOraFine { get; set; }
        public bool Sabato { get; set; }
        public int? SabatoOraInizio { get; set; }
        public int? SabatoOraFine { get; set; }
        public bool Domenica { get; set; }
        public int? DomenicaOraInizio { get; set; }
        public int? DomenicaOraFine { get; set; }

        /// <summary>
        /// JSON in FilterContract form. If it is compiled with FilterHelper against
        /// NegozioContract, Codice is the only field that resolves, and any other name throws.
        /// </summary>
        public string Negozi { get; set; }
        /// <summary>
        /// Holds only external ids, and an empty collection puts no loyalty-cluster limit on the
        /// promotion.
        /// </summary>
        public ICollection<PromozioneClusterFidelity> ClustersFidelity { get; set; } = new List<PromozioneClusterFidelity>();

        /// <summary>
        /// Adding a cluster here does not set its PromozioneID, so that id must be filled in
        /// separately to match Id.
        /// </summary>
        public ICollection<Sconto> Sconti { get; set; } = new List<Sconto>();
        public ICollection<Prezzo> Prezzi { get; set; } = new List<Prezzo>();
        public ICollection<Omaggio> Omaggi { get; set; } = new List<Omaggio>();
        public ICollection<Combinata> Combinate { get; set; } = new List<Combinata>();
        public ICollection<UltraPersonalizzata> UltraPersonalizzate { get; set; } = new List<UltraPersonalizzata>();
        public ICollection<Fidelity> Fidelity { get; set; } = new List<Fidelity>();
        public ICollection<FidelityProdotto> FidelityProdotti { get; set; } = new List<FidelityProdotto>();
        public ICollection<Buono> Buoni { get; set; } = new List<Buono>();
    }

    public class PromozioneClusterFidelity
    {
        public int ExtIdClusterFidelity { get; set; }
    }
}
