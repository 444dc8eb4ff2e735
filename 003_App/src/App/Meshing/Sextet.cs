/*
 * Keeps six values of independent types, fixed by the constructor; each accessor returns the
 * argument given in its own position, and the readonly fields keep any of them from being replaced
 * afterwards.
 */
namespace App.Meshing;

/// <summary>
/// Six values kept together, read back in the order they were given.
/// </summary>
internal sealed class Sextet<T1, T2, T3, T4, T5, T6>
{
    private readonly T1 first;
    private readonly T2 second;
    private readonly T3 third;
    private readonly T4 fourth;
    private readonly T5 fifth;
    private readonly T6 sixth;

    /// <summary>
    /// Arguments are stored as given: a reference-type value is not copied, so changes made through
    /// it stay visible.
    /// </summary>
    public Sextet(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth)
    {
        this.first = first;
        this.second = second;
        this.third = third;
        this.fourth = fourth;
        this.fifth = fifth;
        this.sixth = sixth;
    }

    public T1 First()
    {
        return first;
    }

    public T2 Second()
    {
        return second;
    }

    public T3 Third()
    {
        return third;
    }

    public T4 Fourth()
    {
        return fourth;
    }

    public T5 Fifth()
    {
        return fifth;
    }

    public T6 Sixth()
    {
        return sixth;
    }
}
