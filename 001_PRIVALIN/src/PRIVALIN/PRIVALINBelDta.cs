namespace PRIVALIN
{
}
