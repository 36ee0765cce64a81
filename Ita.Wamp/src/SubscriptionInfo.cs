/*
 * Carries one subscription's ids and topic, plus the delegate used to send events.
 */
using Ita.Wamp.Messages;

namespace Ita.Wamp
{
  public class SubscriptionInfo
  {
    public ulong Id { get; set; }
    public string Topic { get; set; }
    public ulong PublicationId { get; set; }

    public Session.SendEventDelegate SendEvent;
  }
}
