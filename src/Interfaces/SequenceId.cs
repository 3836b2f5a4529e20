namespace recapweb.Interfaces
{
    /// <summary>
    /// elenco delle sequenze gestite dal sistema
    /// </summary>
    public enum SequenceId
    {
        /// <summary>
        /// riferimento alaa sequenza dei ricap
        /// </summary>
        Clip = 1,
        /// <summary>
        /// riferimento alla sequenze delle collezioni
        /// </summary>
        Collection = 2
    }
}
