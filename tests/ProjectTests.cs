/*
 * Runs PortalApi against PortalStub after signing in as a member. The constructor gives the
 * signed-in user two workspaces, Studio One and Labs, and adds an Other workspace that user does
 * not belong to. It also adds a single job type, website. Each test builds its own stub, so every
 * test starts from the same known membership.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Pelnozo.Studio.Tests {
    public class ProjectTests : TempFolder {
        readonly PortalStub portal = new PortalStub();

        public ProjectTests() {
            portal.AddOrganisation("studio", "Studio One", "ana@example.com");
            portal.AddOrganisation("labs", "Labs", "ana@example.com", "ben@example.com");
            portal.AddOrganisation("other", "Other", "ben@example.com");
            portal.AddJobType("website", "Website");
        }

        [Fact]
        public async Task DashboardOpensTheUsersWorkspaces() {
            using (var session = await SignIn(portal, "ana@example.com", SessionFile)) {
                var api = new PortalApi(session.Http);
                // With a null org, the stub picks the user's first workspace in the order added,
                // which is studio. The orgs list holds only the user's own workspaces.
                var first = await api.DashboardAsync(null);
                Assert.Equal("studio", first.orgId);
                Assert.Equal(new[] { "Studio One", "Labs" }, first.orgs.Select(o => o.name));
                Assert.Equal("Website", first.jobTypes.Single().label);
                Assert.Equal("labs", (await api.DashboardAsync("labs")).orgId);
                // The user is not a member of other, so the call fails with 403 instead of
                // returning an empty dashboard.
                var error = await Assert.ThrowsAsync<PortalException>(() => api.DashboardAsync("other"));
                Assert.Equal(HttpStatusCode.Forbidden, error.Status);
            }
        }

        [Fact]
        public async Task ProjectDetailHoldsTheBriefAndThread() {
            using (var session = await SignIn(portal, "ana@example.com", SessionFile)) {
                var api = new PortalApi(session.Http);
                var created = await api.CreateAsync("labs", "Site", "website", "A new site for the shop.", null, "create-1");
                await api.MessageAsync("labs", created.id, "First", "message-1");
                await api.MessageAsync("labs", created.id, "Second", "message-2");
                // A resend with the same id, as after a failed send, is stored once.
                await api.MessageAsync("labs", created.id, "Second", "message-2");
                var detail = await api.ProjectAsync("labs", created.id);
                Assert.Equal("A new site for the shop.", detail.project.brief);
                // The project was created with a null product, so a new product named after it,
                // Site, was made.
                Assert.Equal("Site", detail.product.name);
                Assert.Equal(new[] { "First", "Second" }, detail.messages.Select(m => m.body));
                Assert.Equal("ana@example.com", detail.messages[0].author_name);
            }
        }

        [Fact]
        public async Task CreateIsStoredOnceAndMakesANamedProduct() {
            using (var session = await SignIn(portal, "ana@example.com", SessionFile)) {
                var api = new PortalApi(session.Http);
                var first = await api.CreateAsync("studio", "Launch film", "website", "Ninety seconds.", null, "create-1");
                // Repeating createId returns the first project, so only one project and one
                // product exist afterwards.
                var again = await api.CreateAsync("studio", "Launch film", "website", "Ninety seconds.", null, "create-1");
                Assert.Equal(first.id, again.id);
                var product = (await api.DashboardAsync("studio")).products.Single();
                Assert.Equal("Launch film", product.name);
                var second = await api.CreateAsync("studio", "Teaser", "website", "Ten seconds.", product, "create-2");
                Assert.Equal("Launch film", second.product_name);
                var dash = await api.DashboardAsync("studio");
                // New projects are placed first, so the later Teaser comes before Launch film.
                // Reusing the existing product added no second one.
                Assert.Equal(new[] { "Teaser", "Launch film" }, dash.projects.Select(p => p.name));
                Assert.Single(dash.products);
            }
        }
    }
}
