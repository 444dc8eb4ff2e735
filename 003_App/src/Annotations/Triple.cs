namespace Annotations;

/// <summary>
/// Three values kept together, read back in their order.
/// </summary>
public class Triple<T1, T2, T3>
{
	private readonly T1 first;
	private readonly T2 second;
	private readonly T3 third;

	public Triple(T1 first, T2 second, T3 third)
	{
		this.first = first;
		this.second = second;
		this.third = third;
	}

	public T1 First() => this.first;

	public T2 Second() => this.second;

	public T3 Third() => this.third;
}
