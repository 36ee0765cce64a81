/*
 * Tests AppletProvisioner against the fixture's backend. StartAsync reports whether a usable blob
 * is in place, writes it to BlobPath and sets the static BlobData. Backend.Posts counts the
 * requests the backend received, so a test can tell fresh provisioning from reuse of the stored
 * blob.
 */
using System.IO;
using FidoManager;
using FidoManager.Provisioning;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class FidoProvisioningTests
    {
        /// <summary>
        /// The provisioner reads and writes this file; tests delete or overwrite it to choose the
        /// path StartAsync takes.
        /// </summary>
        static readonly string BlobPath = Constants.ProgramDataDirectory + AppletProvisioner.BlobFileName;
        readonly ServiceFixture m_Service;

        public FidoProvisioningTests(ServiceFixture service)
        {
            m_Service = service;
        }

        /// <summary>
        /// Blocks on the task's Result; by default it uses the fixture's backend endpoint.
        /// </summary>
        static bool Provision(string endPoint = ServiceFixture.ProvisioningEndPoint)
        {
            return new AppletProvisioner(endPoint).StartAsync().Result;
        }

        [Fact]
        public void ProvisionsOnceThenKeepsTheVerifiedBlob()
        {
            File.Delete(BlobPath);

            Assert.True(Provision());
            Assert.Contains(AppletProvisioner.BlobData.SealedData, File.ReadAllText(BlobPath));

            int posts = m_Service.Backend.Posts;
            Assert.True(Provision());
            // An unchanged Posts count shows the second run kept the stored blob without calling
            // the backend.
            Assert.Equal(posts, m_Service.Backend.Posts);
            Assert.Contains(AppletProvisioner.BlobData.SealedData, File.ReadAllText(BlobPath));
        }

        [Fact]
        public void BlobTheAppletRefusesOrThatCannotBeParsedIsProvisionedAgain()
        {
            Assert.True(Provision());
            // Prefixing SealedData keeps the JSON parseable but gives a blob the applet refuses,
            // and "not json" covers the case that fails to parse.
            string refused = File.ReadAllText(BlobPath).Replace("\"SealedData\":\"", "\"SealedData\":\"AAAA");
            foreach (string bad in new[] { refused, "not json" })
            {
                File.WriteAllText(BlobPath, bad);
                int posts = m_Service.Backend.Posts;

                Assert.True(Provision());
                // Each bad blob costs exactly two backend posts to provision again.
                Assert.Equal(posts + 2, m_Service.Backend.Posts);
                Assert.NotEqual(bad, File.ReadAllText(BlobPath));
            }
        }

        [Fact]
        public void WithTheBackendDownNoBlobIsWritten()
        {
            File.Delete(BlobPath);

            // The test treats this loopback endpoint as a backend that is down, so provisioning
            // fails and must leave no file and a null BlobData.
            Assert.False(Provision("http://127.0.0.1:47109/provisioning"));
            Assert.False(File.Exists(BlobPath));
            Assert.Null(AppletProvisioner.BlobData);
            // A later run against the working endpoint still succeeds after the failure.
            Assert.True(Provision());
        }
    }
}
