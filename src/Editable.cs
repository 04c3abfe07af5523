/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace Circuit
{
  public class Editable
  {
    public Editable() { }
  }
}
