/*
 * Reads a SqlSugarConfig from the JSON file named by the first argument, creates the database and
 * the Product table, writes three products with InsertOrUpdate, then prints the first page of up
 * to ten rows and the total row count.
 */
using Data.SqlSugar;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    public class Product
    {
        [SugarColumn(IsPrimaryKey = true)]
        public int Id { get; set; }
        public string ProductName { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The path must be given as the first argument; with none, args[0] throws
            // IndexOutOfRangeException before anything connects.
            var sugar = new Sugar(JsonConvert.DeserializeObject<SqlSugarConfig>(File.ReadAllText(args[0])));
            sugar.CreateDatabase();
            sugar.CreateTable<Product>();
            sugar.InsertOrUpdate(new List<Product>
            {
                new Product { Id = 1, ProductName = "Tea" },
                new Product { Id = 2, ProductName = "Coffee" },
                new Product { Id = 3, ProductName = "Cocoa" }
            });

            int total = 0;
            int totalPage = 0;
            // Page 1 of size 10 covers all three rows; the call fills total and totalPage through
            // ref.
            foreach (var product in sugar.GetPaged<Product>(1, 10, ref total, ref totalPage))
            {
                Console.WriteLine($"{product.Id} {product.ProductName}");
            }
            Console.WriteLine($"total {total}");
        }
    }
}
