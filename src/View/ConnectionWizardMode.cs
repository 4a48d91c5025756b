/*
 * Four connection wizard modes: Choice, Direct, DirectForService and Service.
 */
using priteZaCommon;
using priteZaCommon.Model;

namespace quateRo.View
{
    public enum ConnectionWizardMode
    {
        Choice, Direct, DirectForService, Service
    }
}
