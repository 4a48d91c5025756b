/*
 * Holds per-step figures for one job as flat properties: thirty-nine decimal values and
 * thirty-nine names, numbered 1 to 39, plus a step count and two job-length totals. It has no
 * methods, so whatever fills it decides which slots are used. Any slot left alone keeps its
 * initializer, so an unset value reads as 0 and an unset name as an empty string, never null.
 */
namespace quateRo.View.Sql
{
    /// <summary>
    /// The steps are separate properties rather than a collection, so a caller reaches each one by
    /// its own name, for example Step7Value; a fortieth step would need both a Step40Value and a
    /// Step40Name property.
    /// </summary>
    public class JobSteps
    {
        /// <summary>
        /// Every value slot starts at 0, so summing all thirty-nine gives the total of only the
        /// steps that were set; for example Step1Value 2.5 and Step2Value 4 with the rest untouched
        /// sum to 6.5.
        /// </summary>
        public decimal Step1Value { get; set; } = 0;
        public decimal Step2Value { get; set; } = 0;
        public decimal Step3Value { get; set; } = 0;
        public decimal Step4Value { get; set; } = 0;
        public decimal Step5Value { get; set; } = 0;
        public decimal Step6Value { get; set; } = 0;
        public decimal Step7Value { get; set; } = 0;
        public decimal Step8Value { get; set; } = 0;
        public decimal Step9Value { get; set; } = 0;
        public decimal Step10Value { get; set; } = 0;
        public decimal Step11Value { get; set; } = 0;
        public decimal Step12Value { get; set; } = 0;
        public decimal Step13Value { get; set; } = 0;
        public decimal Step14Value { get; set; } = 0;
        public decimal Step15Value { get; set; } = 0;
        public decimal Step16Value { get; set; } = 0;
        public decimal Step17Value { get; set; } = 0;
        public decimal Step18Value { get; set; } = 0;
        public decimal Step19Value { get; set; } = 0;
        public decimal Step20Value { get; set; } = 0;
        public decimal Step21Value { get; set; } = 0;
        public decimal Step22Value { get; set; } = 0;
        public decimal Step23Value { get; set; } = 0;
        public decimal Step24Value { get; set; } = 0;
        public decimal Step25Value { get; set; } = 0;
        public decimal Step26Value { get; set; } = 0;
        public decimal Step27Value { get; set; } = 0;
        public decimal Step28Value { get; set; } = 0;
        public decimal Step29Value { get; set; } = 0;
        public decimal Step30Value { get; set; } = 0;
        public decimal Step31Value { get; set; } = 0;
        public decimal Step32Value { get; set; } = 0;
        public decimal Step33Value { get; set; } = 0;
        public decimal Step34Value { get; set; } = 0;
        public decimal Step35Value { get; set; } = 0;
        public decimal Step36Value { get; set; } = 0;
        public decimal Step37Value { get; set; } = 0;
        public decimal Step38Value { get; set; } = 0;
        public decimal Step39Value { get; set; } = 0;

        /// <summary>
        /// Names match values only through the shared number in the property name; the class does
        /// not pair them, so Step3Name can be set while Step3Value stays 0.
        /// </summary>
        public string Step1Name { get; set; } = "";
        public string Step2Name { get; set; } = "";
        public string Step3Name { get; set; } = "";
        public string Step4Name { get; set; } = "";
        public string Step5Name { get; set; } = "";
        public string Step6Name { get; set; } = "";
        public string Step7Name { get; set; } = "";
        public string Step8Name { get; set; } = "";
        public string Step9Name { get; set; } = "";
        public string Step10Name { get; set; } = "";
        public string Step11Name { get; set; } = "";
        public string Step12Name { get; set; } = "";
        public string Step13Name { get; set; } = "";
        public string Step14Name { get; set; } = "";
        public string Step15Name { get; set; } = "";
        public string Step16Name { get; set; } = "";
        public string Step17Name { get; set; } = "";
        public string Step18Name { get; set; } = "";
        public string Step19Name { get; set; } = "";
        public string Step20Name { get; set; } = "";
        public string Step21Name { get; set; } = "";
        public string Step22Name { get; set; } = "";
        public string Step23Name { get; set; } = "";
        public string Step24Name { get; set; } = "";
        public string Step25Name { get; set; } = "";
        public string Step26Name { get; set; } = "";
        public string Step27Name { get; set; } = "";
        public string Step28Name { get; set; } = "";
        public string Step29Name { get; set; } = "";
        public string Step30Name { get; set; } = "";
        public string Step31Name { get; set; } = "";
        public string Step32Name { get; set; } = "";
        public string Step33Name { get; set; } = "";
        public string Step34Name { get; set; } = "";
        public string Step35Name { get; set; } = "";
        public string Step36Name { get; set; } = "";
        public string Step37Name { get; set; } = "";
        public string Step38Name { get; set; } = "";
        public string Step39Name { get; set; } = "";

        /// <summary>
        /// StepCount is independent of the slots: nothing here limits it to 39 or checks that it
        /// matches how many names or values were filled.
        /// </summary>
        public int StepCount { get; set; } = 0;
        /// <summary>
        /// JobSeconds is a long while JobDuration is an int; both start at 0 and neither is derived
        /// here from the other or from the step values.
        /// </summary>
        public long JobSeconds { get; set; } = 0;
        public int JobDuration { get; set; } = 0;

    }
}
