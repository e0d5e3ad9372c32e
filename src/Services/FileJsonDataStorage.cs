/*
 * Keeps plugin data in text files under the plugin's data-storage directory and reads a menu file
 * from a kiosk plugin's data folder. The constructor builds every path and creates the customer,
 * hold, cancel-hold and QR-code files empty when they are absent. It then finds a plugins folder
 * whose name contains "ObriRel.Front.Kiosk" to locate currentMenu.json. The load methods return
 * raw file text, and SaveJson writes only the customer file. LoadCurrentMenu fills the cached menu
 * that GetProductIdBySku and IsProductInMenu read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObriRel.DranoLia.DTOs.KioskProduct;
using ObriRel.DranoLia.Interfaces;
using ObriRel.DranoLia.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace ObriRel.DranoLia.Services;

/// <inheritdoc />
public class FileJsonDataStorage : IJsonDataStorage
{
    private readonly IPluginLogger _logger;

    /// <summary>
    /// Customer file, and the only file SaveJson writes.
    /// </summary>
    private readonly string _filePathCustomerInfo;

    private readonly string? _filePathHold;
    private readonly string? _filePathCancelHold;

    private readonly string _filePathQrCode;

    private readonly string _filePathCurrentMenu;
    /// <summary>
    /// Null until a LoadCurrentMenu call deserializes the menu. If the file is missing or reading
    /// fails, the value from the last successful load stays.
    /// </summary>
    private CurrentMenu? _currentMenu;

    public FileJsonDataStorage(IPluginLogger logger)
    {
        try
        {
            _logger = logger;

            _filePathCustomerInfo = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
                "GetCustomer.json");

            _filePathHold = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
                "Hold.json");

            _filePathCancelHold = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
                "CancelHold.json");

            _filePathQrCode = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
                "QrCode.txt");

            // Each file is created empty only when it does not exist, so content already on disk
            // is kept.
            if (!File.Exists(_filePathCustomerInfo))
            {
                File.WriteAllText(_filePathCustomerInfo, string.Empty);
            }

            if (!File.Exists(_filePathHold))
            {
                File.WriteAllText(_filePathHold, string.Empty);
            }

            if (!File.Exists(_filePathCancelHold))
            {
                File.WriteAllText(_filePathCancelHold, string.Empty);
            }

            if (!File.Exists(_filePathQrCode))
            {
                File.WriteAllText(_filePathQrCode, string.Empty);
            }

            // The parent of the folder holding this assembly is searched as the plugins directory.
            // For example, with the assembly in Plugins/A/x.dll, the subfolders of Plugins are
            // scanned by name.
            var pluginsParentFolder = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location!)!);
            var kioskPluginFolderName = Directory.GetDirectories(pluginsParentFolder?.FullName!)!
                .Select(Path.GetFileName!).FirstOrDefault(dirName =>
                    !string.IsNullOrWhiteSpace(dirName) && dirName.Contains("ObriRel.Front.Kiosk"));

            // This return leaves the menu path unset, so LoadCurrentMenu later takes its not-found
            // branch.
            if (kioskPluginFolderName == null)
            {
                _logger.Error("Kiosk plugin folder not found in plugins directory.");
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.CurrentMenuNotFound, _filePathCurrentMenu),
                    "DranoLia");
                return;
            }

            // The parent of this plugin's data-storage directory is searched for a folder whose
            // name contains the kiosk plugin's folder name, and currentMenu.json is looked for
            // inside it.
            var kioskPluginDataDir = Directory.GetParent(PluginContext.Integration.GetDataStorageDirectoryPath());
            var kioskPluginFolder =
                Directory.GetDirectories(kioskPluginDataDir?.FullName!).FirstOrDefault(dir =>
                    Path.GetFileName(dir).Contains(kioskPluginFolderName!));
            var currentMenuPath = Path.Combine(kioskPluginFolder!, "currentMenu.json");
            if (File.Exists(currentMenuPath))
            {
                _filePathCurrentMenu = currentMenuPath;
            }
            else
            {
                _logger.Error($"File currentMenu.json not found at path: {currentMenuPath}.");
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.CurrentMenuNotFound, currentMenuPath),
                    "DranoLia");
            }
        }
        catch (Exception ex)
        {
            // Setup failures are logged and not rethrown. Any path assigned after the failing step
            // stays null.
            _logger.Warn("Failed to initialize data storage file: " + ex.Message);
        }
    }

    public string LoadJsonGetCustomer()
    {
        return LoadFile(_filePathCustomerInfo);
    }


    public string LoadQrCode()
    {
        return LoadFile(_filePathQrCode);
    }

    public string LoadJsonCancelHold()
    {
        return LoadFile(_filePathCancelHold);
    }

    public string LoadJsonHold()
    {
        return LoadFile(_filePathHold);
    }

    /// <summary>
    /// A missing file and a failed read both return an empty string, just like an empty file.
    /// </summary>
    public string LoadFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            var fileContent = File.ReadAllText(filePath);
            return fileContent;
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to load data: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Replaces the whole customer file. Write errors are logged and not thrown.
    /// </summary>
    public void SaveJson(string data)
    {
        try
        {
            File.WriteAllText(_filePathCustomerInfo, data);
        }
        catch (Exception ex)
        {
            _logger.Error($"{ex}");
        }
    }

    /// <summary>
    /// Re-reads the file on every call and refreshes the cached menu that product lookups use, so
    /// it must run before GetProductIdBySku or IsProductInMenu.
    /// </summary>
    public CurrentMenu? LoadCurrentMenu()
    {
        try
        {
            // A missing menu file is also shown to the user as an error message in the front UI.
            if (!File.Exists(_filePathCurrentMenu))
            {
                _logger.Error($"File currentMenu.json not found at path: {_filePathCurrentMenu}.");
                PluginContext.Operations.AddErrorMessage(
                    string.Format(Resources.CurrentMenuNotFound, _filePathCurrentMenu),
                    "DranoLia");
                return null;
            }

            var fileContent = File.ReadAllText(_filePathCurrentMenu);
            // The cache is set before the return. The return deserializes the text a second time,
            // so the caller gets a separate object from the cached one.
            _currentMenu = JsonConvert.DeserializeObject<CurrentMenu>(fileContent);
            return JsonConvert.DeserializeObject<CurrentMenu>(fileContent);
        }
        catch (Exception ex)
        {
            _logger.Error($"{ex}");
            // A read or parse failure is shown as a notification, not an error message, and the
            // cached menu is left unchanged.
            PluginContext.Operations.AddNotificationMessage(
                string.Format(Resources.CurrentMenuReadError, _filePathCurrentMenu),
                "DranoLia");
            return null;
        }
    }

    public Guid GetProductIdBySku(string sku)
    {
        try
        {
            if (_currentMenu == null)
            {
                _logger.Error($"CurrentMenu is null. Check the file at {_filePathCurrentMenu}");
                return Guid.Empty;
            }

            // The SKU must match a menu product's Number exactly. An unknown SKU goes on to the
            // product lookup with Guid.Empty.
            var productId = _currentMenu.Products.FirstOrDefault(p => p.Number == sku)?.Id ?? Guid.Empty;

            var product = PluginContext.Operations.TryGetProductById(productId);

            if (product == null)
            {
                _logger.Error($"Product {sku} is null.");
                return Guid.Empty;
            }

            // The stop-list check uses the scale's default size, or null when the product has no
            // scale.
            var size = product.Scale?.DefaultSize;
            if (PluginContext.Operations.IsStopListProductSellingRestricted(product, size))
            {
                _logger.Error($"Product {product.Number}[{product.Id}] is on the stop list");
                return Guid.Empty;
            }

            // Reached only when the product is in the menu, known to the front and not on the stop
            // list. Every other path returns Guid.Empty.
            return productId;
        }
        catch (Exception ex)
        {
            _logger.Error($"{ex}");
            return Guid.Empty;
        }
    }

    public bool IsProductInMenu(string id)
    {
        try
        {
            // Ids are compared as Guid.ToString() text (lowercase, hyphenated), so an id in
            // another format does not match. With no cached menu, the dereference throws, and the
            // catch returns false.
            var menuProduct = _currentMenu!.Products.FirstOrDefault(p => p.Id.ToString() == id);

            return menuProduct != null;
        }
        catch (Exception ex)
        {
            _logger.Error($"{ex}");
            return false;
        }
    }
}
