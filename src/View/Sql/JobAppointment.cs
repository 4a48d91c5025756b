/*
 * Extends the Infragistics schedule Appointment so each calendar entry can also carry an
 * AgentJobExecution in Job.
 */
using Infragistics.Controls.Schedules;
using priteZaCommon.DTO;

namespace quateRo.View.Sql
{
    public class JobAppointment : Appointment
    {
        public AgentJobExecution Job { get; set; }
        public JobAppointment()
        {

        }
    }
}
