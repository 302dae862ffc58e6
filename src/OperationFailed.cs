/*
 * Exception whose message is also exposed through the Text property.
 */
namespace ZipClean;

internal sealed class OperationFailed : Exception
{
    public string Text { get; }

    public OperationFailed(string text) : base(text)
    {
        Text = text;
    }
}
