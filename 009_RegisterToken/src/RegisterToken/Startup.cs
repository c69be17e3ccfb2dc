using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace RegisterToken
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
            services.AddDistributedMemoryCache(); //Adds a default in-memory implementation of IDistributedCache, this is required for sessions
            // A session expires after one minute without requests. Index writes the credentials
            // again on every request, so expiry doesn't break it.
            services.AddSession(options =>
            {
                options.IdleTimeout = TimeSpan.FromMinutes(1); //Set session timeout to 1 minute
            });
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
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();
            // This must run before UseMvc. Otherwise HttpContext.Session is unavailable in
            // controllers and the first SetString throws.
            app.UseSession();

            app.UseMvc(routes =>
            {
                // An empty path resolves to IndexController.Index, so opening the site triggers a
                // token registration.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Index}/{action=Index}/{id?}");
            });
        }
    }
}
