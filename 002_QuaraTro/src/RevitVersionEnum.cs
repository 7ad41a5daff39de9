/*
 * Five Revit version labels, Nineteen through TwentyThree, with default values 0 to 4.
 */
namespace QuaraTro
{
  public enum RevitVersionEnum
  {
    Nineteen,
    Twenty,
    TwentyOne,
    TwentyTwo,
    TwentyThree
  }
}
