namespace ObnoTec.Communication
{
}
