using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    /// <summary>
    /// List answer: service status plus the entities found.
    /// </summary>
    public class EntityList<T>
    {
        public ServiceStatus ss { get; set; } = new ServiceStatus();
        public List<T> entities { get; set; } = new List<T>();
    }

    /// <summary>
    /// Detail answer: service status plus one model; the constructor calls ConstructModel, where
    /// subclasses create their lists.
    /// </summary>
    public class ModelInfo<T>
    {
        public T Model { get; set; }
        public ServiceStatus ss { get; set; } = new ServiceStatus();

        public ModelInfo()
        {
            ConstructModel();
        }

        public virtual void ConstructModel()
        {
        }
    }
}
