// BaseDal's start: a short example that uses the library as a caller does, against the MongoDB
// server given as host:port (default localhost:27017, where `node stubs/mongod/server.js` listens).
using System;
using System.Collections.Generic;
using System.Linq;
using BaseDal;
using BaseDal.Models;
using Proline.CommonUtils.BaseEntities;

// Splits the optional first argument at its colon, so "db:27018" gives host "db" and port 27018.
// With no colon, address has one element and the port falls back to 27017. A port that is not a
// number makes int.Parse throw.
var address = (args.Length > 0 ? args[0] : "localhost:27017").Split(':');
var config = new MongoConfig
{
    Servers = new List<MongoHost> { new MongoHost { Host = address[0], Port = address.Length > 1 ? int.Parse(address[1]) : 27017 } },
    DbName = "BaseDalExample",
};

// The using declaration disposes the DAL when the top-level program ends, after every call below.
using var dal = new ExampleDal(config);
dal.SaveConfig("greeting", "Hello from BaseDal");
Console.WriteLine($"Config 'greeting': {dal.GetConfig<string>("greeting")}");

var products = new EntitiesCollection<Product>("Products", dal);
var saved = new List<Product>
{
    new Product { Name = "Pen", Price = 1.50m },
    new Product { Name = "Notebook", Price = 3.20m },
    new Product { Name = "Ruler", Price = 0.90m },
};
// No Product here sets an Id, so each starts at 0. The Ids printed next are whatever SaveBulk
// wrote back onto these same objects.
products.SaveBulk(saved);
Console.WriteLine($"Saved products with Ids: {string.Join(", ", saved.Select(x => x.Id))}");

var found = products.FindById(saved[0].Id);
Console.WriteLine($"Found by Id {found.Id}: {found.Name} at {found.Price}");

// The next line calls FindById again instead of reading found, because found still holds the price
// it was read with.
products.UpdateField(x => x.Id == found.Id, x => x.Price, 1.75m);
Console.WriteLine($"Updated price of {found.Name}: {products.FindById(found.Id).Price}");

/// <summary>
/// Only passes the config to BaseMongoDal and adds no members of its own.
/// </summary>
public class ExampleDal : BaseMongoDal
{
    public ExampleDal(MongoConfig config) : base(config)
    {
    }
}

public class Product : IEntityIntId
{
    public int Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
}
