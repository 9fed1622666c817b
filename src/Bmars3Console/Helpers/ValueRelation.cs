/*
 * Comparison relations between two values: equality, inequality, strict ordering and inclusive
 * ordering.
 */
namespace Bmars3Console.Helpers
{
	internal enum ValueRelation
	{
		Equal,
		NotEqual,
		Less,
		Higher,
		LessOrEqueal,
		HigherOrEqueal
	}
}
