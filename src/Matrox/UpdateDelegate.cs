namespace Matrox
{
    /// <summary>
    /// Reports update progress; a negative percent carries a message only
    /// </summary>
    /// <param name="percent">Percent complete</param>
    /// <param name="message">Progress message</param>
    public delegate void UpdateDelegate(int percent, string message);
}
