using recapweb.Models.DataBase;


namespace recapweb.Interfaces
{
    /// <summary>
    /// Clip upload carrying the clip content as a string.
    /// </summary>
    public class inUploadClip : inCreationalClipBase
    {
        public string clipString { get; set; }
    }

    /// <summary>
    /// Modello di chiamata per la creazioane di un clip
    /// </summary>
    public class inCreationalClip : inCreationalClipBase
    {
        /// <summary>
        /// Squadra 1
        /// </summary>
        public string Team1 { get; set; }
        /// <summary>
        /// Squadra 2
        /// </summary>
        public string Team2 { get; set; }
        /// <summary>
        /// Logo squadra 1
        /// </summary>
        public string LogoTeam1 { get; set; }
        /// <summary>
        /// Logo squadra 2
        /// </summary>
        public string LogoTeam2 { get; set; }
        /// <summary>
        /// Nome Evento
        /// </summary>
        public string EventName { get; set; }
        /// <summary>
        /// Logo Evento
        /// </summary>
        public string LogoEvent { get; set; }
        /// <summary>
        /// Risultato
        /// </summary>
        public string Score { get; set; }
        /// <summary>
        /// Minuti di gioco
        /// </summary>
        public string MinutesOfTheMatch { get; set; }
        /// <summary>
        /// Hashtag
        /// </summary>
        public IList<string> Tags { get; set; }
        /// <summary>
        /// Durata del video
        /// </summary>
        public double Duration { get; set; }
        /// <summary>
        /// Risoluzione video
        /// </summary>
        public double Resolution { get; set; }
        /// <summary>
        /// Frequenza di campionamento
        /// </summary>
        public double FrameRate { get; set; }
        /// <summary>
        /// Rappresenta le prestazioni del video in termini di qualità.
        /// </summary>
        public double BitRate { get; set; }
        /// <summary>
        /// Device che ha generato il video
        /// </summary>
        public string Device { get; set; }
        /// <summary>
        /// Locazione dove è stato ripreso il video
        /// </summary>
        public string GeoLocation { get; set; }
        /// <summary>
        /// Indica se il video aggiunto sostituisce la copertina del recap(caso di primo video in recap live)
        /// </summary>
        public bool isRecapMain { get; set; }
        /// <summary>
        /// Nullable, so a missing value can be told apart from zero.
        /// </summary>
        public Nullable<long> TimeStamp { get; set; }
        public bool live_notification { get; set; }
    }

    /// <summary>
    /// Modello di chiamata base per la creazioane di un clip
    /// </summary>
    public class inCreationalClipBase : inBaseClip
    {
        /// <summary>
        /// Id del recap in cui inserire il video
        /// </summary>
        public ulong recapId { get; set; }
        /// <summary>
        /// Customer che eseguè l'azione
        /// </summary>
        public ulong customerId { get; set; }
        /// <summary>
        /// Tipo di clip 0 è un Clip 1 video live
        /// </summary>
        public int clipType { get; set; }


    }

    /// <summary>
    /// Fields shared by create and update clip calls.
    /// </summary>
    public class inBaseClip 
    {
        /// <summary>
        /// Id del clip
        /// </summary>
        public ulong clipId { get; set; }
        /// <summary>
        /// Categoria dei clip
        /// </summary>
        public ulong clipCategory { get; set; }
        /// <summary>
        /// Tempo di upload
        /// </summary>
        public DateTime uploadTime { get; set; }
        /// <summary>
        /// Tempo stimato di creazione
        /// </summary>
        public DateTime creationTime { get; set; }
        /// <summary>
        /// Parametro opzionale, inserisci solo se stai riproducendo un clip perchè lo ha condiviso qualcuno
        /// </summary>
        public ulong clipReferrer { get; set; }

        /// <summary>
        /// 1 è pubblico
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// Titolo del clip
        /// </summary>
        public string clipTitle { get; set; }
        /// <summary>
        /// Descrizione del clip
        /// </summary>
        public string clipDescription { get; set; }
        /// <summary>
        /// May be null.
        /// </summary>
        public string? clipFile { get; set; }
        /// <summary>
        /// Base64 immagine copertina
        /// </summary>
        public string clipPreviewImg { get; set; }
        /// <summary>
        /// Sei Clips in altri recaps Appartengono
        /// </summary>
        public ulong countOnRecaps { get; set; }

        /// <summary>
        /// Se Copia, di chi
        /// </summary>
        public ulong IdClipOriginal { get; set; }
    }

    /// <summary>
    /// Adds nothing to inBaseClip.
    /// </summary>
    public class inUpdatingClip : inBaseClip
    {
    }

    public class inCopyClip
    {
        /// <summary>
        /// Clip Id orginale
        /// </summary>
        public ulong clipId { get; set; }
        /// <summary>
        ///  recap dove copiarlo
        /// </summary>
        public ulong recapId { get; set; }
        /// <summary>
        /// Customer Id
        /// </summary>
        public ulong customerId { get; set; }
    }

    /// <summary>
    /// Replaces the audio of a clip in a recap.
    /// </summary>
    public class inMergeClip
    {
        /// <summary>
        /// Clip orginale
        /// </summary>
        public ulong clipId { get; set; }
        /// <summary>
        /// Recap dove sovrapparli
        /// </summary>
        public ulong recapId { get; set; }

        /// <summary>
        /// Audio da cambiare
        /// </summary>
        public string audioFile { get; set; }

        /// <summary>
        /// Taken as an int flag.
        /// </summary>
        public int overwrite { get; set; }
    }

    /// <summary>
    /// Sort position of a clip.
    /// </summary>
    public class ClipSort
    {
        public ulong clipId { get; set; }
        public int zOrder { get; set; }
    }

    /// <summary>
    /// New order of clips in one recap.
    /// </summary>
    public class inClipSort
    {
        public ulong recapId { get; set; }

        public List<ClipSort> clipSort { get; set; }
    }

    /// <summary>
    /// Counters for a single clip.
    /// </summary>
    public class inClipStatistics
    {
        public ulong clipId { get; set; }
        public long like { get; set; }
        public long clone { get; set; }
        public long show { get; set; }
    }
}
