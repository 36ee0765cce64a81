namespace FidoManager.Asm
{
}
