/*
 * Holds a type whose assembly the checker tests load.
 */
namespace SampleAddin
{
	public class SampleModule
	{
	}
}
