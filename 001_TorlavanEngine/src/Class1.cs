/*
 * Declares Class1, an empty public class with no members or behavior.
 */
namespace Torlavan.Engine;

public class Class1 {
	
}
