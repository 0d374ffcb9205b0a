-- The store database that the SQL Server stand-in serves: the tables and columns that the plug-in
-- reads, the store that the Configuration row names, a store never initialised, items and
-- transfer log entries.
CREATE TABLE [dbo].[Store] ([ID] int PRIMARY KEY, [SyncGUID] uniqueidentifier NULL);
CREATE TABLE [dbo].[Configuration] ([StoreID] int NOT NULL);
CREATE TABLE [dbo].[Item] ([ID] int PRIMARY KEY, [SyncGUID] uniqueidentifier NOT NULL);
CREATE TABLE [dbo].[InventoryTransferLog] ([ID] int PRIMARY KEY, [SyncGUID] uniqueidentifier NOT NULL);

INSERT INTO [dbo].[Configuration] ([StoreID]) VALUES (1);
INSERT INTO [dbo].[Store] ([ID], [SyncGUID]) VALUES
    (1, '001c6a2e-58d4-4b8e-9a52-3f1d2c7b9e01'),
    (2, NULL);
INSERT INTO [dbo].[Item] ([ID], [SyncGUID]) VALUES
    (1, '0011f3a4-7c2d-4e5b-8a91-0b6c3d2e1f01'),
    (2, '0012a9b8-3e4f-4c1d-9b72-5e8f7a6b4c02'),
    (3, '0013c7d6-9a8b-4f2e-8c63-1d0e9f8a7b03'),
    (4, '0014e5f4-1b2c-4a3d-9d54-7f6a5b4c3d04'),
    (5, '0015a3b2-5d6e-4b7f-8e45-3b2c1d0e9f05');
INSERT INTO [dbo].[InventoryTransferLog] ([ID], [SyncGUID]) VALUES
    (1, '001b1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c01'),
    (2, '001d3e4f-5a6b-4c7d-9e8f-9a0b1c2d3e02'),
    (3, '001f5a6b-7c8d-4e9f-8a0b-1c2d3e4f5a03');
