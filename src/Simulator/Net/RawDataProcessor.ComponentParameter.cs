namespace Simulator.Net
{
    public partial class RawDataProcessor
    {
        /// <summary>
        /// Base of the component kinds a RawDataProcessor is built from; TypeInvoker dispatches on
        /// the concrete subclass.
        /// </summary>
        public abstract class ComponentParameter
        {
        }
    }
}
