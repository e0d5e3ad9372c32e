namespace ObriRel.DranoLia.DTOs.KioskProduct
{
}
