/*
 * Holds one static View.Splash reference that any code in the program can set or read.
 */
namespace quateRo
{
    public class Startup
    {
        public static View.Splash SplashWindow;
    }

}
