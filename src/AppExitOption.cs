/*
 * Lists the three exit choices: BackgroundSample, NormalSample and ExitApp.
 */
namespace quateRo
{
    public enum AppExitOption
    {
        BackgroundSample, NormalSample, ExitApp
    }
}
