using recapweb.Interfaces;

namespace recapweb.Common
{
    /// <summary>
    /// Result of an engine call: a new instance means success and holds a new Data when T can be
    /// created without arguments.
    /// </summary>
    public class Output<T>
    {
        public T Data { get; set; }
        public ResultCode ResultCode { get; set; } = ResultCode.Success;
        public bool HasError => ResultCode != ResultCode.Success;

        public Output()
        {
            Type t = typeof(T);
            if (t.IsValueType || (!t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                Data = Activator.CreateInstance<T>();
            }
        }
    }
}
