/*
 * Tests that the mapper controller reads an object's type attribute to find its endpoint and key
 * field, and throws when the attribute is missing or unmapped.
 */
using System;
using SBO.Mapper;
using Xunit;

namespace SBO.Tests
{
    public class SystemObjectMapperControllerTests
    {
        [B1SystemObjectType(B1SystemObjectType.BusinessPartner)]
        public class BusinessPartner : IB1SystemObject
        {
        }

        public class Unmarked : IB1SystemObject
        {
        }

        /// <summary>
        /// The attribute is given an enum value cast from a raw number, which the test expects the
        /// controller to reject.
        /// </summary>
        [B1SystemObjectType((B1SystemObjectType)4)]
        public class Item : IB1SystemObject
        {
        }

        [Fact]
        public void MapsTheBusinessPartnerAndRejectsTheRest()
        {
            var controller = new SystemObjectMapperController();
            var information = controller.GetMappedInformation(new BusinessPartner());
            Assert.Equal("BusinessPartners", information.ServiceLayerEndpoint);
            Assert.Equal("CardCode", information.PrimaryKeyField);
            // A missing attribute should give a different exception from an unmapped value.
            Assert.Throws<ApplicationException>(() => controller.GetMappedInformation(new Unmarked()));
            Assert.Throws<ArgumentOutOfRangeException>(() => controller.GetMappedInformation(new Item()));
        }
    }
}
