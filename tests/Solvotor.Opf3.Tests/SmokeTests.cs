/*
 * A customer with two orders is written as a full object graph, then read back in a second context
 * by OPath and by a LINQ query, with both reads agreeing.
 */
using System.Linq;
using Solvotor.Opf3.Linq;
using Solvotor.Opf3.Query;
using Xunit;

namespace Solvotor.Opf3.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void CustomerWithOrdersRoundTrips()
		{
			var storage = Db.Oracle();
			// The LINQ command builder is registered before GetPersistents is queried.
			storage.StorageCommandBuilders.Add(new LinqQueryCommandBuilder());
			var context = new ObjectContext(storage);
			var c = new Customer { Name = "Ann", Age = 30 };
			c.Orders.Add(new Order { Total = 5 });
			c.Orders.Add(new Order { Total = 7 });
			context.PersistChanges(c, PersistDepths.FullObjectGraph);
			// In this storage the first customer receives Id 1.
			Assert.Equal(1, c.Id);

			var other = new ObjectContext(storage);
			var back = other.GetObject<Customer>(new ObjectQuery<Customer>("Name = {0}", "Ann"));
			Assert.Equal(30, back.Age);
			Assert.Equal(new[] { 5m, 7m }, back.Orders.Select(o => o.Total).OrderBy(t => t).ToArray());

			var viaLinq = other.GetPersistents<Customer>().Where(x => x.Age > 20).First();
			Assert.Equal("Ann", viaLinq.Name);
		}
	}
}
