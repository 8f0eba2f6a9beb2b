/*
 * Immutable outcome value: Create(error) makes a failed result carrying the message, and Create()
 * makes a successful one with a null message.
 */
namespace NORSAVEX.ViewModel
{
  public struct ResultEntity
  {
    private ResultEntity(bool success, string exception)
    {
      this.IsSuccess = success;
      this.ErrorMessage = exception;
    }

    public bool IsSuccess { get; }

    public string ErrorMessage { get; }

    public static ResultEntity Create(string error) => new ResultEntity(false, error);

    public static ResultEntity Create() => new ResultEntity(true, null);
  }
}
