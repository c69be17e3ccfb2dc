/*
 * Hosts an MVC site. Main builds a web host around Startup, which registers an in-memory session
 * store and MVC without endpoint routing. Startup then sets up a pipeline of error handling,
 * static files, session and one conventional route.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

#region Configuration

namespace RegisterAndPayByToken
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        public static IWebHost BuildWebHost(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .Build();
    }
}
#endregion

namespace RegisterAndPayByToken
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Session data is kept in this in-process memory cache, so it is lost when the process
            // restarts.
            services.AddDistributedMemoryCache();
            services.AddSession(options =>
            {
                // A session left idle for more than one minute expires and its stored values are
                // discarded.
                options.IdleTimeout = TimeSpan.FromMinutes(1);
            });
            // Endpoint routing is turned off so that UseMvc with MapRoute can be used in
            // Configure.
            services.AddMvc(options => options.EnableEndpointRouting = false);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseBrowserLink();
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside Development, unhandled exceptions are re-executed at the /Home/Error
                // path.
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();
            // UseSession must run before UseMvc so controllers can read and write
            // HttpContext.Session.
            app.UseSession();
            app.UseMvc(routes =>
            {
                // With an empty path, controller and action both default to Index, so / reaches
                // IndexController.Index.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Index}/{action=Index}/{id?}");
            });
        }
    }
}
