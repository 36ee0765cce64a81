/*
 * Describes a registered handler: its kind, endpoint, target object and the reflected method to
 * invoke.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
  public enum HandlerTypes
  {
    Call,
    Subscribe,
    Unsubscribe
  }

  public interface IHandlerInstance
  {
    HandlerTypes Type { get; }
    string Endpoint { get; set; }
    object Instance { get; set; }
    MethodInfo Method { get; set; }
  }
}
