-- Sample shop data for the host stand-in: sqlite3 stubs/Smartstore.Web/App_Data/Smartstore.db < stubs/Smartstore.Web/sample-data.sql
INSERT INTO Category (Id, Name, Description, ParentId, Published, Deleted, DisplayOrder) VALUES
  (1, 'Computers', '<p>All <b>computers</b></p>', 0, 1, 0, 1),
  (2, 'Notebooks', 'Light and fast notebooks', 1, 1, 0, 2);
INSERT INTO Manufacturer (Id, Name, Description, MetaTitle, Published, Deleted, DisplayOrder) VALUES
  (1, 'Contoso', 'Contoso makes computers', 'Contoso computers', 1, 0, 1);
INSERT INTO Product (Id, Name, ShortDescription, FullDescription, Sku, Price, Published, Deleted, DisplayOrder, CreatedOnUtc, UpdatedOnUtc,
    ProductType, ParentGroupedProductId, Visibility, Condition, StockQuantity, ManageInventoryMethod, ShowOnHomePage, ApprovedRatingSum,
    ApprovedTotalReviews, IsShippingEnabled, IsFreeShipping, IsTaxExempt, IsEsd, HasDiscountsApplied, IsDownload, IsRecurring, LimitedToStores, SubjectToAcl) VALUES
  (1, 'Wireless keyboard', 'A quiet keyboard', '<p>Quiet <i>wireless</i> keyboard</p>', 'KB-1', 49.90, 1, 0, 1, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 10, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0),
  (2, 'Gaming notebook', 'Fast notebook', '<p>16 GB RAM</p>', 'NB-1', 1299.00, 1, 0, 2, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 3, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
INSERT INTO ProductCategory (Id, ProductId, CategoryId, DisplayOrder, IsFeaturedProduct) VALUES (1, 1, 1, 1, 0), (2, 2, 2, 1, 0);
INSERT INTO Topic (Id, SystemName, Title, Body, IsPublished) VALUES (1, 'AboutUs', 'About us', '<p>We sell computers.</p>', 1);
INSERT INTO ProductAttribute (Id, Name, Description, DisplayOrder, AllowFiltering, FacetSorting, FacetTemplateHint) VALUES (1, 'Color', 'The color', 1, 1, 0, 0);
INSERT INTO ProductAttributeOptionsSet (Id, Name, ProductAttributeId) VALUES (1, 'Basic colors', 1);
INSERT INTO ProductAttributeOption (Id, ProductAttributeOptionsSetId, Name, DisplayOrder) VALUES (1, 1, 'Red', 1), (2, 1, 'Blue', 2);
INSERT INTO LocaleStringResource (LanguageId, ResourceName, ResourceValue, IsFromPlugin, IsTouched) VALUES
  (1, 'Common.Save', 'Save', 0, 0), (1, 'Common.Cancel', 'Cancel', 0, 0);
INSERT INTO Address (Id, FirstName, LastName, Email, City, ZipPostalCode, Address1, CreatedOnUtc) VALUES
  (1, 'Erika', 'Mustermann', 'erika@example.com', 'Berlin', '10115', 'Hauptstr. 1', '2026-02-01 10:00:00');
INSERT INTO "Order" (Id, OrderNumber, OrderGuid, StoreId, CustomerId, BillingAddressId, OrderStatusId, PaymentStatusId, ShippingStatusId, CustomerCurrencyCode, OrderTotal, Deleted, CreatedOnUtc, UpdatedOnUtc) VALUES
  (1, '1001', '6f1c7a52-0000-4000-8000-000000000001', 1, 1, 1, 10, 10, 20, 'EUR', 49.90, 0, '2026-02-01 10:00:00', '2026-02-01 10:00:00');
INSERT INTO OrderItem (Id, OrderItemGuid, OrderId, ProductId, Sku, Quantity, UnitPriceInclTax, PriceInclTax) VALUES
  (1, '6f1c7a52-0000-4000-8000-000000000101', 1, 1, 'KB-1', 1, 49.90, 49.90);
-- Point the modules at the outside-server stand-ins (dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5100)
UPDATE Setting SET Value = 'http://127.0.0.1:5100/deepl' WHERE Name = 'TranslationSettings.DeepLServerUrl';
UPDATE Setting SET Value = 'http://127.0.0.1:5100/license' WHERE Name = 'TranslationSettings.LicenseServerUrlOverride';
UPDATE Setting SET Value = 'http://127.0.0.1:5100/license' WHERE Name = 'HybridSearchSettings.LicenseServerUrlOverride';
UPDATE Setting SET Value = 'http://127.0.0.1:5100/qdrant' WHERE Name = 'HybridSearchSettings.QdrantUrl';
UPDATE Setting SET Value = 'http://127.0.0.1:5100/embed' WHERE Name = 'HybridSearchSettings.RemoteEmbeddingEndpoint';
-- HybridSearch storefront: labels of the admin search settings page (/Admin/Search/SearchSettings)
INSERT INTO LocaleStringResource (LanguageId, ResourceName, ResourceValue, IsFromPlugin, IsTouched) VALUES
  (1, 'Admin.Catalog.Products.Fields.ShortDescription', 'Short description', 0, 0), (1, 'Admin.Catalog.Products.Fields.FullDescription', 'Full description', 0, 0),
  (1, 'Admin.Catalog.Products.Fields.ProductTags', 'Product tags', 0, 0), (1, 'Common.Keywords', 'Keywords', 0, 0),
  (1, 'Admin.Catalog.Manufacturers', 'Manufacturers', 0, 0), (1, 'Admin.Catalog.Categories', 'Categories', 0, 0),
  (1, 'Admin.Catalog.Products.Fields.Sku', 'SKU', 0, 0), (1, 'Admin.Catalog.Products.Fields.GTIN', 'GTIN (EAN)', 0, 0),
  (1, 'Admin.Catalog.Products.Fields.ManufacturerPartNumber', 'Manufacturer part number', 0, 0),
  (1, 'Search.Fields.SpecificationAttributeOptionName', 'Specification attribute options', 0, 0),
  (1, 'Search.Fields.ProductAttributeOptionName', 'Variant attribute options', 0, 0),
  (1, 'Admin.Configuration.Settings.Search.SearchFieldsNote', 'Without MegaSearch only these fields are searched.', 0, 0);
-- Catalog search (HybridSearch index): delivery time, a second manufacturer, mice, a specification attribute, variant values
INSERT INTO DeliveryTime (Id, Name, DisplayOrder) VALUES (100, 'Ready to ship', 1);
INSERT INTO Manufacturer (Id, Name, Published, Deleted, DisplayOrder) VALUES (100, 'Fabrikam', 1, 0, 2);
INSERT INTO Product (Id, Name, ShortDescription, Sku, Price, DeliveryTimeId, ApprovedRatingSum, ApprovedTotalReviews, Published, Deleted, DisplayOrder, CreatedOnUtc, UpdatedOnUtc,
    ProductType, ParentGroupedProductId, Visibility, Condition, StockQuantity, ManageInventoryMethod, ShowOnHomePage,
    IsShippingEnabled, IsFreeShipping, IsTaxExempt, IsEsd, HasDiscountsApplied, IsDownload, IsRecurring, LimitedToStores, SubjectToAcl) VALUES
  (100, 'Wireless mouse', 'An ergonomic mouse for gaming', 'MS-1', 19.90, 100, 5, 1, 1, 0, 3, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 5, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0),
  (101, 'Gaming mouse', 'Precise sensor', 'MS-2', 59.00, NULL, 0, 0, 1, 0, 4, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 5, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
UPDATE Product SET DeliveryTimeId = 100 WHERE Id = 1;
INSERT INTO ProductCategory (Id, ProductId, CategoryId, DisplayOrder, IsFeaturedProduct) VALUES (100, 100, 1, 3, 0), (101, 101, 1, 4, 0);
INSERT INTO ProductManufacturer (Id, ProductId, ManufacturerId, IsFeaturedProduct, DisplayOrder) VALUES (100, 1, 1, 0, 1), (101, 2, 1, 0, 1), (102, 100, 100, 0, 1), (103, 101, 100, 0, 1);
INSERT INTO SpecificationAttribute (Id, Name, Alias, DisplayOrder, FacetSorting, FacetTemplateHint, AllowFiltering) VALUES (100, 'Connection', 'connection', 1, 0, 0, 1);
INSERT INTO SpecificationAttributeOption (Id, SpecificationAttributeId, Name, Alias, DisplayOrder) VALUES (100, 100, 'Wireless', 'wireless', 1), (101, 100, 'Cable', 'cable', 2);
INSERT INTO ProductSpecificationAttribute (Id, ProductId, SpecificationAttributeOptionId, AllowFiltering, DisplayOrder) VALUES (100, 1, 100, 1, 1), (101, 100, 100, 1, 1), (102, 101, 101, 1, 1);
INSERT INTO ProductVariantAttribute (Id, ProductId, ProductAttributeId, DisplayOrder, AttributeControlTypeId) VALUES (100, 100, 1, 1, 1), (101, 101, 1, 1, 1);
INSERT INTO ProductVariantAttributeValue (Id, ProductVariantAttributeId, Name, Alias, DisplayOrder) VALUES (100, 100, 'Red', 'red', 1), (101, 100, 'Blue', 'blue', 2), (102, 101, 'Red', 'red', 1);
