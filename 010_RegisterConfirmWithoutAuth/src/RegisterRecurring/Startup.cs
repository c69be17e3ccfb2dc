/*
 * Registers in-memory session storage and MVC, then builds the request pipeline with session
 * handling placed before conventional routing.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RegisterRecurring
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Backs the session store with process memory, so session data is lost when the
            // process restarts.
            services.AddDistributedMemoryCache();

            services.AddSession(options =>
            {
                // Sessions expire after one idle minute, which bounds the time between
                // registration, the iframe and the confirm post.
                options.IdleTimeout = TimeSpan.FromMinutes(1);
            });

            services.AddMvc(options => options.EnableEndpointRouting = false);
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseBrowserLink();
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();
            // UseSession must come before UseMvc so controllers can read and write
            // HttpContext.Session.
            app.UseSession();

            app.UseMvc(routes =>
            {
                // With these defaults, / reaches IndexController.Index and /BankiFrame/ reaches
                // BankiFrameController.Index.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Index}/{action=Index}/{id?}");
            });
        }
    }
}
