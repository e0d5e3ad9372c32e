/*
 * Contract for a JSON store: save raw JSON, load stored responses and the QR code as strings, and
 * query the current menu.
 */
using System;
using ObriRel.DranoLia.DTOs.KioskProduct;
using Newtonsoft.Json;

namespace ObriRel.DranoLia.Interfaces
{
    public interface IJsonDataStorage
    {
        void SaveJson(string data);

        string LoadJsonGetCustomer();

        string LoadJsonHold();

        string LoadJsonCancelHold();

        string LoadQrCode();

        CurrentMenu LoadCurrentMenu();
        Guid GetProductIdBySku(string sku);
        bool IsProductInMenu(string id);

    }
}
