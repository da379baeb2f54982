namespace ModularEngineer.Common;

/// <summary>
/// Two values serialised together, as Tools.GetApiSignature sends them.
/// </summary>
public class d<T1, T2>
{
    public T1 a { get; set; }
    public T2 b { get; set; }

    public d(T1 a, T2 b)
    {
        this.a = a;
        this.b = b;
    }
}
