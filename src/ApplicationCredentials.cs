/*
 * Holds one process-wide set of subscriber credentials; the private constructor leaves Instance as
 * the only object.
 */
using System;
using Ellalix.Cyrorel.Tools.AWI.DTO;

namespace Ellalix.Cyrorel.Tools.AWI
{
  public class ApplicationCredentials
  {
    public SubscriberCredentials Credentials { get; set; }

    ApplicationCredentials()
    {
      Credentials = new SubscriberCredentials();
    }

    /// <summary>
    /// Clears fields on the existing object rather than replacing it, so any code holding
    /// Credentials sees the reset.
    /// </summary>
    public void Clear()
    {
      Credentials.SubscriberId = Guid.Empty;
      Credentials.UserName = null;
      Credentials.Password = null;
    }

    public static ApplicationCredentials Instance { get; } = new ApplicationCredentials();

  }
}
