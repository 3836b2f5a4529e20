/*
 * Recap detail built on ModelInfo<Recap> with a clip list.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class RecapInfo: ModelInfo<Recap>
    {

        public List<Clip> Clips { get; set; }
        
        public override void ConstructModel()
        {
            Clips = new List<Clip>();                                                                            
        }

    }
}
