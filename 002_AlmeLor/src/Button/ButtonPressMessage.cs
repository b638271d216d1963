namespace AlmeLor.Button
{
}
