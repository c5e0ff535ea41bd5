// Base of the MaxConvert .NET node wrappers that stand for a structure (ZEmpty).
[System.Serializable]
public class AbstractStructure
{
}
