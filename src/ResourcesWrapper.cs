/*
 * Exposes the Reset resource text as an instance property.
 */
using AirTTLB1Updater.Resources;

namespace AirTTLB1Updater
{
    public class ResourcesWrapper
    {
        public string Reset
        {
            get { return AirRemoteResources.Reset; }
        }
    }
}
