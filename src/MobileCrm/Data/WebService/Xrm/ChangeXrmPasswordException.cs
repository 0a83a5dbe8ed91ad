/*
 * Exception for a failed password change, with a default constructor and a message constructor.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System;

  public class ChangeXrmPasswordException : Exception
  {
    public ChangeXrmPasswordException()
      : base()
    {
    }

    public ChangeXrmPasswordException(string message)
      : base(message)
    {
    }
  }
}
