/*
 * Defines the namespace URIs shared by the service and data contracts.
 */
namespace System.Reactive.Contrib.Profile.Contracts
{
    internal abstract class Constants
    {
        public const string ServiceNamespace = "urn:System.Reactive.Contrib.Profile.Contracts.Service";
        public const string DataNamespace = "urn:System.Reactive.Contrib.Profile.Contracts.Data";

        /// <summary>
        /// Protected on an abstract class, so only a derived class can construct it.
        /// </summary>
        protected Constants()
        {
        }
    }
}
