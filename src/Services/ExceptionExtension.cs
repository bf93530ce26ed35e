/*
 * Adds an extension that tells whether an exception is a ServiceException, including any subclass.
 */
using System;

namespace CysaRio.Helpers.PortalLogic.Services;


public static class ExceptionExtension
{
    public static bool IsServiceException(this Exception exception)
    {
        return exception is ServiceException;
    }
}
