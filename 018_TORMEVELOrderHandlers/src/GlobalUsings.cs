// "Services.Core.Order.Receipts" in this assembly means the FO Services receipt classes (ZALDAFEN.Services).
global using Services = ZALDAFEN.Services;
