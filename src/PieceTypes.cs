/*
 * Names the five regular piece types 0 to 4 and a mine value that lies outside the random range
 * used for regular pieces.
 */
namespace ChainPop.Simulation
{
  public static class PieceTypes
  {
    public static int Regular1 = 0;
    public static int Regular2 = 1;
    public static int Regular3 = 2;
    public static int Regular4 = 3;
    public static int Regular5 = 4;
    public static int Mine = 1000;
  }
}
