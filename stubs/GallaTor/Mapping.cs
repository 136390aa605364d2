// Stand-in of GallaTor.Mapping: hands the mapping to Mapster.
using Mapster;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GallaTor.Mapping
{
    public interface IMapper
    {
        /// <summary>
        /// Maps <paramref name="source"/> to a new <typeparamref name="T"/>; null gives null.
        /// </summary>
        T? Map<T>(object? source);
    }

    public class Mapper(TypeAdapterConfig config) : IMapper
    {
        public T? Map<T>(object? source) => source == null ? default : source.Adapt<T>(config);
    }
}

namespace GallaTor.Mapping.Startup
{
    public static class SetupMapper
    {
        /// <summary>
        /// Registers the mapping profiles (Mapster's <see cref="IRegister"/>) of the assemblies of the
        /// application's folder whose file names match <paramref name="patterns"/>.
        /// </summary>
        public static void RegisterMapper(IServiceCollection services, ILoggerFactory loggerFactory, string[] patterns)
        {
            var assemblies = patterns.SelectMany(pattern => Directory.GetFiles(AppContext.BaseDirectory, pattern))
                .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file))).ToArray();
            var config = new TypeAdapterConfig();
            var profiles = config.Scan(assemblies);
            loggerFactory.CreateLogger(nameof(SetupMapper))
                .LogInformation("{Count} profils de mapping chargés depuis {Assemblies} assemblies", profiles.Count, assemblies.Length);
            services.AddSingleton<Mapping.IMapper>(new Mapping.Mapper(config));
        }
    }
}
