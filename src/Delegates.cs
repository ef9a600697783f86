namespace PVD2Model
{
	public delegate void EmptyCallback();

	public delegate void SingleArgDelegate<TArg0Type>( TArg0Type inArg0 );

	public delegate void DoubleArgDelegate<TArg0Type,TArg1Type>( TArg0Type inArg0, TArg1Type inArg1 );

	/// <summary>
	/// The return type comes first: SingleArgDelegateWithReturn&lt;bool,IDBObject&gt; takes an
	/// IDBObject and returns a bool.
	/// </summary>
	public delegate TRetType SingleArgDelegateWithReturn<TRetType,TArgType>( TArgType inArg );

	public delegate void QueryFinishedCallback( IDataset inDataset );
}
