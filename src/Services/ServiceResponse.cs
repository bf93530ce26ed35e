/*
 * Carries error messages for a service result, and the generic subclass adds a typed payload.
 * Callers check HasErrors or GetFirstError, and a response counts as failed once any error is
 * added.
 */
using System.Collections.Generic;

namespace CysaRio.Helpers.PortalLogic.Services
{
    public class ServiceResponse
    {
        public readonly List<string> Errors = [];

        public virtual bool HasErrors => Errors.Count > 0;

        public virtual bool AddError(string error)
        {
            Errors.Add(error);
            // Returning false lets a bool-returning method record an error and report failure in
            // one statement.
            return false;
        }

        public virtual string? GetFirstError()
        {
            if (Errors.Count == 0)
            {
                return null;
            }

            return Errors[0];
        }
    }

    public class ServiceResponse<T> : ServiceResponse
    {
        public ServiceResponse()
        {
        }

        public ServiceResponse(T data)
            : this()
        {
            if (data != null)
            {
                ResponseData = data;
            }
        }

        public T ResponseData { get; set; } = default!;
    }
}
