namespace ValvoLor;

public static class UiExtensions
{
    /// <summary>Sets up an element inline and returns it: <c>UiText(...).Also(t => t.Margin = ...)</c>.</summary>
    public static T Also<T>(this T self, Action<T> act)
    {
        // act runs once, immediately, and its exceptions reach the caller.
        act(self);
        return self;
    }
}
