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
-- hybrid menu: the storefront's Main menu (the category tree and a link), a subcategory and a second manufacturer
INSERT INTO MenuRecord (Id, SystemName, Title, Published) VALUES (100, 'Main', 'Main menu', 1);
INSERT INTO MenuItemRecord (Id, MenuId, ParentItemId, ProviderName, Model, Title, Published, DisplayOrder) VALUES
  (100, 100, 0, 'catalog', NULL, 'Catalog', 1, 1), (101, 100, 0, 'url', '/Home/Index', 'Start', 1, 2);
INSERT INTO Category (Id, Name, Description, ParentId, Published, Deleted, DisplayOrder) VALUES (100, 'Gaming notebooks', 'For games', 2, 1, 0, 1);
INSERT INTO Manufacturer (Id, Name, Description, MetaTitle, Published, Deleted, DisplayOrder) VALUES (100, 'Adatum', 'Adatum notebooks', 'Adatum', 1, 0, 2);
-- Vector search and category similarity: categories outside the Computers branch, a third product, the keyboard's
-- German name (a vector in German), slug and picture (the instant results' url and pic)
INSERT INTO Category (Id, Name, Description, ParentId, Published, Deleted, DisplayOrder) VALUES
  (110, 'Keyboards', 'Keyboards and keypads', 0, 1, 0, 3), (111, 'Office furniture', 'Chairs and desks', 0, 1, 0, 4);
INSERT INTO Product (Id, Name, ShortDescription, FullDescription, Sku, Price, Published, Deleted, DisplayOrder, CreatedOnUtc, UpdatedOnUtc,
    ProductType, ParentGroupedProductId, Visibility, Condition, StockQuantity, ManageInventoryMethod, ShowOnHomePage, ApprovedRatingSum,
    ApprovedTotalReviews, IsShippingEnabled, IsFreeShipping, IsTaxExempt, IsEsd, HasDiscountsApplied, IsDownload, IsRecurring, LimitedToStores, SubjectToAcl) VALUES
  (100, 'Office chair', 'Ergonomic chair for the desk', '<p>Adjustable height</p>', 'CH-1', 199.00, 1, 0, 3, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 5, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
INSERT INTO ProductCategory (Id, ProductId, CategoryId, DisplayOrder, IsFeaturedProduct) VALUES (110, 1, 110, 2, 0), (111, 100, 111, 1, 0);
INSERT INTO LocalizedProperty (EntityId, LanguageId, LocaleKeyGroup, LocaleKey, LocaleValue) VALUES (1, 2, 'Product', 'Name', 'Kabellose Tastatur');
INSERT INTO UrlRecord (Id, EntityId, EntityName, Slug, IsActive, LanguageId) VALUES (100, 1, 'Product', 'wireless-keyboard', 1, 0);
INSERT INTO MediaFile (Id, Name, MimeType) VALUES (100, 'keyboard.jpg', 'image/jpeg');
UPDATE Product SET MainPictureId = 100 WHERE Id = 1;
-- Orders, customers and addresses (HybridSearch order index and admin order search)
INSERT INTO Country (Id, Name, TwoLetterIsoCode, Published, DisplayOrder) VALUES (100, 'Germany', 'DE', 1, 1), (101, 'Austria', 'AT', 1, 2);
INSERT INTO Customer (Id, CustomerGuid, Username, Email, FirstName, LastName, Active, Deleted, CustomerNumber, Company, IsSystemAccount, CreatedOnUtc) VALUES
  (100, '6f1c7a52-0000-4000-8000-000000000200', 'mbecker', 'max.becker@example.com', 'Max', 'Becker', 1, 0, 'C-100', 'Becker GmbH', 0, '2026-03-01 09:00:00'),
  (101, '6f1c7a52-0000-4000-8000-000000000201', 'aschmidt', 'anna.schmidt@example.net', 'Anna', 'Schmidt', 1, 0, 'C-101', NULL, 0, '2026-03-02 09:00:00');
INSERT INTO Address (Id, FirstName, LastName, Email, Company, City, ZipPostalCode, Address1, PhoneNumber, CountryId, CustomerId, CreatedOnUtc) VALUES
  (100, 'Max', 'Becker', 'max.becker@example.com', 'Becker GmbH', 'München', '80331', 'Lindenweg 5', '+49 89 123456', 100, 100, '2026-03-01 09:00:00'),
  (101, 'Max', 'Becker', 'max.becker@example.com', NULL, 'Hamburg', '20095', 'Hafenstr. 9', NULL, 100, 100, '2026-03-01 09:05:00'),
  (102, 'Anna', 'Schmidt', 'anna.schmidt@example.net', NULL, 'Wien', '1010', 'Ringstr. 12', '+43 1 987654', 101, 101, '2026-03-02 09:00:00');
UPDATE Customer SET BillingAddressId = 100 WHERE Id = 100;
UPDATE Customer SET BillingAddressId = 102 WHERE Id = 101;
INSERT INTO "Order" (Id, OrderNumber, OrderGuid, StoreId, CustomerId, BillingAddressId, ShippingAddressId, OrderStatusId, PaymentStatusId, ShippingStatusId,
    PaymentMethodSystemName, PurchaseOrderNumber, CustomerCurrencyCode, OrderTotal, Deleted, CreatedOnUtc, UpdatedOnUtc) VALUES
  (100, '2001', '6f1c7a52-0000-4000-8000-000000000300', 1, 100, 100, 101, 20, 30, 30, 'Payments.Invoice', 'PO-7781', 'EUR', 1398.80, 0, '2026-03-03 10:00:00', '2026-03-03 10:00:00'),
  (101, '2002', '6f1c7a52-0000-4000-8000-000000000301', 1, 101, 102, NULL, 10, 10, 20, 'Payments.PayPal', NULL, 'EUR', 49.90, 0, '2026-03-04 11:00:00', '2026-03-04 11:00:00'),
  (102, '2003', '6f1c7a52-0000-4000-8000-000000000302', 1, 100, 100, NULL, 30, 30, 40, 'Payments.Invoice', NULL, 'EUR', 1299.00, 0, '2026-03-05 12:00:00', '2026-03-05 12:00:00');
INSERT INTO OrderItem (Id, OrderItemGuid, OrderId, ProductId, Sku, Quantity, UnitPriceInclTax, PriceInclTax) VALUES
  (100, '6f1c7a52-0000-4000-8000-000000000400', 100, 2, 'NB-1', 1, 1299.00, 1299.00),
  (101, '6f1c7a52-0000-4000-8000-000000000401', 100, 1, 'KB-1', 2, 49.90, 99.80),
  (102, '6f1c7a52-0000-4000-8000-000000000402', 101, 1, 'KB-1', 1, 49.90, 49.90),
  (103, '6f1c7a52-0000-4000-8000-000000000403', 102, 2, 'NB-1', 1, 1299.00, 1299.00);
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
INSERT INTO Manufacturer (Id, Name, Published, Deleted, DisplayOrder) VALUES (120, 'Fabrikam', 1, 0, 2);
INSERT INTO Product (Id, Name, ShortDescription, Sku, Price, DeliveryTimeId, ApprovedRatingSum, ApprovedTotalReviews, Published, Deleted, DisplayOrder, CreatedOnUtc, UpdatedOnUtc,
    ProductType, ParentGroupedProductId, Visibility, Condition, StockQuantity, ManageInventoryMethod, ShowOnHomePage,
    IsShippingEnabled, IsFreeShipping, IsTaxExempt, IsEsd, HasDiscountsApplied, IsDownload, IsRecurring, LimitedToStores, SubjectToAcl) VALUES
  (120, 'Wireless mouse', 'An ergonomic mouse for gaming', 'MS-1', 19.90, 100, 5, 1, 1, 0, 3, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 5, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0),
  (121, 'Gaming mouse', 'Precise sensor', 'MS-2', 59.00, NULL, 0, 0, 1, 0, 4, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 5, 0, 0, 0, 5, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
UPDATE Product SET DeliveryTimeId = 100 WHERE Id = 1;
INSERT INTO ProductCategory (Id, ProductId, CategoryId, DisplayOrder, IsFeaturedProduct) VALUES (120, 120, 1, 3, 0), (121, 121, 1, 4, 0);
INSERT INTO ProductManufacturer (Id, ProductId, ManufacturerId, IsFeaturedProduct, DisplayOrder) VALUES (100, 1, 1, 0, 1), (101, 2, 1, 0, 1), (102, 120, 120, 0, 1), (103, 121, 120, 0, 1);
INSERT INTO SpecificationAttribute (Id, Name, Alias, DisplayOrder, FacetSorting, FacetTemplateHint, AllowFiltering) VALUES (100, 'Connection', 'connection', 1, 0, 0, 1);
INSERT INTO SpecificationAttributeOption (Id, SpecificationAttributeId, Name, Alias, DisplayOrder) VALUES (100, 100, 'Wireless', 'wireless', 1), (101, 100, 'Cable', 'cable', 2);
INSERT INTO ProductSpecificationAttribute (Id, ProductId, SpecificationAttributeOptionId, AllowFiltering, DisplayOrder) VALUES (100, 1, 100, 1, 1), (101, 120, 100, 1, 1), (102, 121, 101, 1, 1);
INSERT INTO ProductVariantAttribute (Id, ProductId, ProductAttributeId, DisplayOrder, AttributeControlTypeId) VALUES (100, 120, 1, 1, 1), (101, 121, 1, 1, 1);
INSERT INTO ProductVariantAttributeValue (Id, ProductVariantAttributeId, Name, Alias, DisplayOrder) VALUES (100, 100, 'Red', 'red', 1), (101, 100, 'Blue', 'blue', 2), (102, 101, 'Red', 'red', 1);
