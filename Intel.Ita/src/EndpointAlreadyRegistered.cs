/*
 * Exception thrown when an endpoint name is registered a second time.
 */
using System;

namespace Intel.Ita
{
    public class EndpointAlreadyRegistered : SystemException
    {
    }
}
