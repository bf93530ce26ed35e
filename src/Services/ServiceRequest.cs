/*
 * Wraps a payload of type T for a service call. A null payload leaves RequestData at its default
 * value.
 */
namespace CysaRio.Helpers.PortalLogic.Services
{
    public class ServiceRequest<T>
    {
        public ServiceRequest()
        {
        }

        public ServiceRequest(T data)
        {
            if (data != null)
            {
                RequestData = data;
            }
        }

        public T RequestData { get; set; } = default!;
    }

}
