/*
 * Collects handler methods found by reflection on handler objects and passes them to each new
 * session. The two registration methods scan an object's public methods for handler attributes,
 * check each method's signature, normalize each attribute's endpoint and append one handler record
 * per endpoint to _handlers. GetWampSession builds TCustomSession through reflection, passing the
 * encoding and that same list object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Intel.Ita;
using Ita.Wamp.Attributes;
using Ita.Wamp.Exceptions;
using Ita.Wamp.HandlerInstance;
using Ita.Wamp.Messages;

namespace Ita.Wamp
{
  public class SessionFactory<TCustomSession> : IWampSessionFactory
  {
    /// <summary>
    /// Holds call, subscribe and unsubscribe records together, and each new endpoint is checked
    /// against this list before it is added.
    /// </summary>
    readonly List<IHandlerInstance> _handlers = new List<IHandlerInstance>();

    public WampSession GetWampSession(WampEncoding encoding)
    {
      // TCustomSession needs a public constructor taking a WampEncoding and a list of handler
      // records, and the result must cast to Session, or this fails at runtime.
      return (Session) Activator.CreateInstance(typeof (TCustomSession), encoding, _handlers);
    }

    public int RegisterCallHandler(Type handler)
    {
      // Builds the handler with its parameterless constructor, so one instance serves every
      // endpoint found on it.
      return RegisterCallHandler(Activator.CreateInstance(handler));
    }

    public int RegisterCallHandler(object handlerInstance)
    {
      var instanceType = handlerInstance.GetType();
      var endpointCount = 0;

      foreach (
        var m in instanceType.GetMethods().Where(m => m.IsDefined(typeof (CallHandlerAttribute))))
      {
        var methodParams = m.GetParameters();

        // The first parameter must be exactly MessageCall, not a derived type, since the types are
        // compared with !=. For example, Add(MessageCall c, int retries = 3) passes, while
        // Add(MessageCall c, int retries) throws.
        if (methodParams.Length == 0 || methodParams[0].ParameterType != typeof (MessageCall) ||
            methodParams.Any(p => p.Position > 0 && !p.IsOptional))
        {
          throw new MethodSignatureMismatchException(string.Format(
            "{0} Call Handler method must have a MessageCall type as the first parameter. Any additional parameters must be optional.",
            m.Name));
        }

        if (m.ReturnType != typeof (MessageResult))
        {
          throw new MethodReturnTypeMismatchException(string.Format(
            "{0} Call Handler method must have a return type of MessageResult.", m.Name));
        }

        // Each attribute yields one endpoint, lowercased with slashes turned into dots, so
        // "Math/Add" becomes "math.add".
        foreach (
          var endpoint in
            m.GetCustomAttributes(typeof (CallHandlerAttribute))
              .Select(a => ((CallHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
        {
          // Call endpoints are checked against records of every type, so a call cannot reuse an
          // endpoint taken by a subscribe or unsubscribe handler. Records added before a throw
          // stay in the list.
          if (string.IsNullOrEmpty(endpoint) || _handlers.Any(h => h.Endpoint == endpoint))
          {
            throw new HandlerAlreadyRegisteredException(string.Format("Call handler already registered for endpoint: {0}",
              endpoint));
          }

          _handlers.Add(new CallHandlerInstance
          {
            Endpoint = endpoint,
            Instance = handlerInstance,
            Method = m
          });

          endpointCount++;
        }
      }

      // Counts endpoints, not methods, so a method carrying two CallHandler attributes adds 2.
      return endpointCount;
    }

    public int RegisterSubscriptionHandler(Type handler)
    {
      return RegisterSubscriptionHandler(Activator.CreateInstance(handler));
    }

    public int RegisterSubscriptionHandler(object handlerInstance)
    {
      var instanceType = handlerInstance.GetType();
      var endpointCount = 0;

      #region Subscribe

      foreach (
        var m in instanceType.GetMethods().Where(m => m.IsDefined(typeof (SubscribeHandlerAttribute))))
      {
        var methodParams = m.GetParameters();

        if (methodParams.Length == 0 || methodParams[0].ParameterType != typeof (SubscriptionInfo) ||
            methodParams.Any(p => p.Position > 0 && !p.IsOptional))
        {
          throw new MethodSignatureMismatchException(string.Format(
            "{0} Subscribe Handler method must have a SubscriptionInfo type as the first parameter. Any additional parameters must be optional.",
            m.Name));
        }

        foreach (
          var endpoint in
            m.GetCustomAttributes(typeof (SubscribeHandlerAttribute))
              .Select(a => ((SubscribeHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
        {
          // Only subscribe records are compared, so a subscribe endpoint may share its name with a
          // call or unsubscribe endpoint.
          if (string.IsNullOrEmpty(endpoint) ||
              _handlers.Where(h => h.Type == HandlerTypes.Subscribe).Any(h => h.Endpoint == endpoint))
          {
            throw new HandlerAlreadyRegisteredException(
              string.Format("Subscribe handler already registered for endpoint: {0}", endpoint));
          }

          _handlers.Add(new SubscribeHandlerInstance
          {
            Endpoint = endpoint,
            Instance = handlerInstance,
            Method = m
          });

          endpointCount++;
        }
      }

      #endregion

      #region Unsubscribe

      foreach (
        var m in instanceType.GetMethods().Where(m => m.IsDefined(typeof (UnsubscribeHandlerAttribute))))
      {
        var methodParams = m.GetParameters();

        // The first parameter must be a ulong, the same type as SubscriptionInfo.Id.
        if (methodParams.Length == 0 || methodParams[0].ParameterType != typeof (ulong) ||
            methodParams.Any(p => p.Position > 0 && !p.IsOptional))
        {
          throw new MethodSignatureMismatchException(string.Format(
            "{0} Unsubscribe Handler method must have a ulong type as the first parameter. Any additional parameters must be optional.",
            m.Name));
        }

        foreach (
          var endpoint in
            m.GetCustomAttributes(typeof (UnsubscribeHandlerAttribute))
              .Select(a => ((UnsubscribeHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
        {
          if (string.IsNullOrEmpty(endpoint) ||
              _handlers.Where(h => h.Type == HandlerTypes.Unsubscribe).Any(h => h.Endpoint == endpoint))
          {
            throw new HandlerAlreadyRegisteredException(
              string.Format("Unsubscribe handler already registered for endpoint: {0}", endpoint));
          }

          _handlers.Add(new UnsubscribeHandlerInstance
          {
            Endpoint = endpoint,
            Instance = handlerInstance,
            Method = m
          });

          endpointCount++;
        }
      }

      #endregion

      // Sum of the subscribe and unsubscribe endpoints added by this call.
      return endpointCount;
    }
  }
}
