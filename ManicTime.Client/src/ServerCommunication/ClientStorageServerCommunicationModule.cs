/*
 * Registers the server HTTP client factory and HTTP headers with Autofac, each as one shared
 * instance per container.
 */
using Autofac;

namespace ManicTime.Client.ServerCommunication
{
	public class ClientStorageServerCommunicationModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
            builder.RegisterType<ServerHttpHeaders>().SingleInstance();
		}
	}
}
