namespace App.Meshing;

/// <summary>
/// Two values kept together, read back with <see cref="First"/> and <see cref="Second"/>
/// (a value with its index, a key with its items, ...).
/// </summary>
public sealed class Twin<T1, T2>
{
    private readonly T1 first;
    private readonly T2 second;

    public Twin(T1 first, T2 second)
    {
        this.first = first;
        this.second = second;
    }

    public T1 First()
    {
        return first;
    }

    public T2 Second()
    {
        return second;
    }
}
