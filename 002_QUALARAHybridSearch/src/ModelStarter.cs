/*
 * Registers a transient configuration source for SmartDbContext that adds this module's assembly
 * as a model assembly, so the context's model is built with this assembly included as well.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Data;
using Smartstore.Data;
using Smartstore.Engine;
using Smartstore.Engine.Builders;

namespace QUALARA.HybridSearch
{
  internal class ModelStarter : StarterBase
  {
    public override void ConfigureServices(IServiceCollection services, IApplicationContext appContext)
    {
      services.AddTransient<IDbContextConfigurationSource<SmartDbContext>, HybridSearchModelConfigurer>();
    }

    private class HybridSearchModelConfigurer : IDbContextConfigurationSource<SmartDbContext>
    {
      public void Configure(IServiceProvider services, DbContextOptionsBuilder builder)
      {
        // The callback configures the database factory's options; the configurer itself holds no
        // state.
        builder.UseDbFactory(b =>
        {
          b.AddModelAssembly(typeof(ModelStarter).Assembly);
        });
      }
    }
  }
}
